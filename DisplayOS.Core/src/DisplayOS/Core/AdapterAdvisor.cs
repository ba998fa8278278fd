/*
 * Turns the detected screens into a list of Advice entries for the user. It first pairs each
 * USB-adapter screen that advertises more than 60 Hz with the slowest direct-output screen that
 * advertises less, and suggests swapping their cables. If no such partner is left, it warns
 * instead. Then, for each screen, it compares the current mode with ModeCatalog.BestMode and asks
 * ConnectionLimits.Plan whether a higher rate can be unlocked. It adds a bandwidth warning for two
 * or more USB screens, a summary when everything is Ok, and finally sorts by severity.
 */
using OblaLin;
using DisplayOS.Core.Plataforma;
using DisplayOS.Core;

namespace DisplayOS.Core;

/// <summary>Gera o conselho final a partir dos monitores e das conexões detectadas.</summary>
public static class AdapterAdvisor
{
    /// <summary>Maior taxa que a tela anuncia.</summary>
    public static int MaxAdvertisedHz(MonitorInfo display)
    {
        // Returns 0 when there is no valid EDID, so callers treat 0 as "unknown". Otherwise it
        // takes the larger of the range limit and the fastest detailed mode. For example, MaxVHz
        // 75 with detailed modes at 60 and 144 gives 144.
        var edid = display.Edid;
        if (edid == null || !edid.Valid) return 0;
        // DefaultIfEmpty(0) keeps Max from throwing when the EDID lists no detailed modes.
        var fromModes = edid.DetailedModes.Select(x => x.M.Hz).DefaultIfEmpty(0).Max();
        return Math.Max(edid.MaxVHz, fromModes);
    }

    public static List<Advice> Advise(IReadOnlyList<MonitorInfo> displays, IReadOnlyList<AdapterInfo> adapters)
    {
        var list = new List<Advice>();
        // Returns early with a single warning, so the rest of the method can assume at least one
        // screen.
        if (displays.Count == 0)
        {
            list.Add(new Advice(Verdict.Aviso, "Nenhuma tela encontrada", "O Windows não informou nenhuma tela ativa.", PrimaryAction.Nenhuma, null));
            return list;
        }

        // Adaptador USB (DisplayLink): troca de cabo entre duas telas de adaptador.
        var usb = displays.Where(a => a.Connection == ConnectionType.UsbDisplayLink).ToList();
        // Only these outputs can be swap partners; VGA, internal and other connections are never
        // proposed.
        var direct = displays.Where(a => a.Connection is ConnectionType.Hdmi or ConnectionType.DisplayPort or ConnectionType.DisplayPortUsbC or ConnectionType.Dvi).ToList();
        // Ordering fastest first lets the most capable USB screen claim the slowest direct screen
        // before the others do.
        foreach (var faster in usb.OrderByDescending(MaxAdvertisedHz))
        {
            var want = MaxAdvertisedHz(faster);
            // Procura, numa conexão direta, a tela mais lenta que esta: dá pra trocar os cabos.
            var slower = direct.Where(a => MaxAdvertisedHz(a) > 0 && MaxAdvertisedHz(a) < want).OrderBy(MaxAdvertisedHz).FirstOrDefault();
            // Both screens must advertise a known rate, and the direct one must be slower. With a
            // USB screen at 144 Hz and direct screens at 75 and 60 Hz, the 60 Hz one is chosen.
            if (want > 60 && slower != null)
            {
                list.Add(new Advice(Verdict.Trocar,
                    $"Troque os cabos: {faster.Name} ↔ {slower.Name}",
                    $"\"{faster.Name}\" aguenta até {want} Hz, mas está no adaptador USB, que trava em torno de 60 Hz. \"{slower.Name}\" aguenta só {MaxAdvertisedHz(slower)} Hz e está numa saída direta do computador. Ligue \"{faster.Name}\" na saída direta e \"{slower.Name}\" no adaptador.",
                    PrimaryAction.Nenhuma, faster.Id));
                // Each direct screen is offered for one swap only.
                direct.Remove(slower);
            }
            else if (want > 60)
            {
                // Reached when a fast USB screen has no direct partner left; it reports the rate
                // the screen runs at now.
                list.Add(new Advice(Verdict.Aviso,
                    $"{faster.Name} está limitado pelo adaptador USB",
                    $"Este monitor aguenta até {want} Hz, mas no adaptador USB fica em {faster.Hz:0} Hz. Para usar mais, ele precisa de uma saída de vídeo direta do computador (HDMI, DisplayPort ou USB-C com vídeo).",
                    PrimaryAction.Nenhuma, faster.Id));
            }
        }

        foreach (var display in displays)
        {
            var offered = ModeCatalog.BestMode(display);
            // On a vertical screen, width and height are swapped before being compared with the
            // offered mode.
            var currentW = display.Vertical ? display.Height : display.Width;
            var currentH = display.Vertical ? display.Width : display.Height;
            // Rounding turns a rate such as 59.94 into 60, so it is not mistaken for a lower rate
            // than an offered 60 Hz.
            var currentHz = Math.Round(display.Hz);

            // Windows oferece resolução/taxa acima do atual: botão Otimizar.
            var offersMore = offered != null && (offered.Width != currentW || offered.Height != currentH || offered.Hz > currentHz);
            if (offersMore)
            {
                list.Add(new Advice(Verdict.Melhorar,
                    $"{display.Name}: dá para melhorar sem mexer em nada",
                    $"Hoje: {currentW} × {currentH} a {display.Hz:0} Hz. O Windows já aceita {offered} nesta saída. Use \"Otimizar\".",
                    PrimaryAction.Otimizar, display.Id));
            }

            // Windows oferece menos que a conexão aguenta: destravar.
            var unlock = ConnectionLimits.Plan(display, null, false);
            // When Possible is set, the title reads Candidates[0], so the plan is expected to hold
            // at least one candidate.
            if (unlock.Possible)
            {
                list.Add(new Advice(Verdict.Melhorar,
                    $"{display.Name}: dá para destravar até {unlock.Candidates[0].Hz} Hz",
                    $"O Windows oferece no máximo {unlock.CurrentMaxHz} Hz, mas o cabo e o monitor aguentam mais. Use \"Destravar Hz\" (testa com segurança e volta sozinho se a tela apagar).",
                    PrimaryAction.Destravar, display.Id));
            }
            else if (!offersMore && display.Connection != ConnectionType.UsbDisplayLink)
            {
                // Screens on a USB adapter never get an Ok entry, because their limit is handled
                // by the swap or warning entries above.
                list.Add(new Advice(Verdict.Ok, $"{display.Name}: no máximo desta conexão",
                    $"{currentW} × {currentH} a {display.Hz:0} Hz. {unlock.Reason}", PrimaryAction.Nenhuma, display.Id));
            }
        }

        // Duas telas no mesmo adaptador USB: dividem a banda.
        if (usb.Count >= 2)
        {
            // Counts USB screens, not distinct adapters.
            list.Add(new Advice(Verdict.Aviso, "Duas telas no mesmo adaptador USB",
                "Elas dividem a banda do USB. Use uma porta USB 3.0 (azul) ou USB-C e evite hub entre o computador e o adaptador; se o mouse arrastar nelas, é a compressão do adaptador.",
                PrimaryAction.Nenhuma, null));
        }

        // If a slow USB screen was the only screen and produced no entries, the list is empty. All
        // is then true, and this summary is the only entry.
        if (list.All(a => a.Kind == Verdict.Ok))
        {
            list.Insert(0, new Advice(Verdict.Ok, "Tudo no máximo", "Cada tela está no melhor modo que a sua conexão permite.", PrimaryAction.Nenhuma, null));
        }
        // OrderBy is stable, so entries with the same verdict keep their insertion order, and the
        // summary stays first among the Ok entries.
        return list.OrderBy(a => a.Kind switch { Verdict.Trocar => 0, Verdict.Melhorar => 1, Verdict.Aviso => 2, _ => 3 }).ToList();
    }
}
