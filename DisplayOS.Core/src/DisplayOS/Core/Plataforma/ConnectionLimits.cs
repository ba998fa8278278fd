/*
 * Works out which refresh rates are worth testing on a display and which displays must be left
 * alone. It detects the GPU vendor from the adapter text and derives a pixel-clock ceiling from
 * the connection type. It then builds a RefreshUnlockAnalysis of candidate rates, each with
 * CVT-RB2 or reduced-blanking timings. Plan is the core: LowerResolutions, FullResPlan,
 * PlanAtResolution and ExtremePlan each call it with advanced set to true and reuse its Link,
 * CurrentMaxHz, MonitorMaxHz or first candidate. The class holds no mutable state; its only shared
 * data is read-only rate and resolution tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayOS.Core.Telas;
using DisplayOS.Core.Unlock;

namespace DisplayOS.Core.Plataforma;

// =====================================================================
// Descobrir o que NÃO dá para destravar
//
// Nem toda tela pode ganhar frequência: por USB (DisplayLink/Silicon Motion)
// quem gera o sinal é o chip do adaptador, não o computador; painel interno
// deve ser deixado em paz. Aqui decide-se o que avisar antes de alguém mexer
// e quais frequências vale a pena testar.
// =====================================================================
public static class ConnectionLimits
{
    /// <summary>
    /// Clock ceilings in Hz used by LinkLimitFor and ExtremePlan; HDMI 1.4 and 2.0 are also the two
    /// candidate ceilings when the HDMI version cannot be told apart.
    /// </summary>
    public const long Hdmi14ClockHz = 340_000_000;
    public const long Hdmi20ClockHz = 600_000_000;
    public const long DviDualClockHz = 330_000_000;
    /// <summary>
    /// Multiplier on the cable's nominal clock when ExtremePlan may go over it: 600 MHz becomes 624
    /// MHz, which is still capped at the 655.35 MHz EDID limit.
    /// </summary>
    public const double ExtremeOverLimit = 1.04;

    /// <summary>
    /// Vendor-specific method first and the universal EdidOverride always last, so every vendor
    /// gets at least the EDID route.
    /// </summary>
    public static List<UnlockMethod> MethodsFor(GpuVendor manufacturer)
        => manufacturer switch
        {
            GpuVendor.Nvidia =>
                [UnlockMethod.Nvidia, UnlockMethod.EdidOverride],
            GpuVendor.Intel =>
                [UnlockMethod.Intel, UnlockMethod.EdidOverride],
            GpuVendor.Amd =>
                [UnlockMethod.Amd, UnlockMethod.EdidOverride],
            _ =>
                // Placa sem ferramenta oficial própria (Microsoft, Parsec, Citrix):
                // sobra o caminho universal do EDID.
                [UnlockMethod.EdidOverride]
        };

    /// <summary>
    /// Any method other than the three vendor tools falls through to the universal EDID label.
    /// </summary>
    public static string MethodLabel(UnlockMethod method) => method switch
    {
        UnlockMethod.Nvidia => "NVIDIA (ferramenta oficial)",
        UnlockMethod.Intel => "Intel (ferramenta oficial)",
        UnlockMethod.Amd => "AMD (ferramenta oficial)",
        _ => "Universal (EDID no registro do Windows)"
    };

    /// <summary>
    /// Quais fabricantes o Windows declara no texto do adaptador. Sem
    /// ferramenta própria (Microsoft, Parsec, Citrix) não há truque de
    /// overclock na placa: o caminho é o EDID no registro.
    /// </summary>
    public static GpuVendor DetectVendor(string adapterText)
    {
        // A null adapter text is treated as empty and ends up as Desconhecido.
        string d = adapterText ?? "";
        // Checks run in this order and the first match wins, so text naming both NVIDIA and AMD is
        // classified as Nvidia.
        if (d.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || d.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
            || d.Contains("Quadro", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Nvidia;
        if (d.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || d.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Amd;
        if (d.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Intel;
        if (d.Contains("DisplayLink", StringComparison.OrdinalIgnoreCase)) return GpuVendor.DisplayLink;
        if (d.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Microsoft;
        return GpuVendor.Desconhecido;
    }

    /// <summary>
    /// Quanto o cabo desta saída aguenta de clock, e se isso veio do sistema ou de chute.
    /// Por HDMI a diferença é grande: 1.2/1.4 para em 340 MHz, 2.0 vai a 600 MHz.
    /// </summary>
    public static LinkCeiling LinkLimitFor(MonitorInfo display)
    {
        // Maior clock que um descritor de EDID consegue guardar.
        const long edidClockCeiling = 655_350_000;
        // Each connection type gives a pair: the maximum clock to aim for and the safe clock that
        // candidates are compared against to flag degraded modes.
        switch (display.Connection)
        {
            // With HDMI, when the current pixel rate is already above 340 MHz, the port must be
            // 2.0 and the result is Confirmado. Otherwise the maximum stays at 600 MHz but the
            // safe clock drops to 340 MHz.
            case ConnectionType.Hdmi:
                // Exatamente 340 MHz não prova HDMI 1.4; só passando de 340 MHz dá para
                // garantir o 2.0.
                if ((long)display.PixelRate > Hdmi14ClockHz)
                {
                    var max = Math.Min(Hdmi20ClockHz, edidClockCeiling);
                    var limit = Math.Min(Hdmi20ClockHz, edidClockCeiling);
                    return new LinkCeiling(max, limit,
                        $"HDMI 2.0 confirmado: a porta já passa {display.PixelRate / 1e6:0} MHz " +
                        "(o HDMI 1.4 para em 340). Teto: 600 MHz.", Certainty.Confirmado);
                }
                // Example: a 1080p/60 mode at about 148 MHz proves nothing, so modes above 340 MHz
                // are still offered but flagged as needing HDMI 2.0.
                return new LinkCeiling(Math.Min(Hdmi20ClockHz, edidClockCeiling),
                    Hdmi14ClockHz,
                    "Não dá para saber se a porta é HDMI 1.4 (340 MHz) ou 2.0 (600 MHz). " +
                    "O teste começa pelo 2.0 e desce se a tela não aceitar.", Certainty.Inferido);
            // DisplayPort and USB-C are bounded only by the EDID clock limit, so maximum and safe
            // are equal and no candidate is flagged as over the safe clock.
            case ConnectionType.DisplayPort:
            case ConnectionType.DisplayPortUsbC:
                return new LinkCeiling(edidClockCeiling, edidClockCeiling,
                    "DisplayPort tem banda de sobra; o limite vem do monitor. " +
                    "Modos acima de 655 MHz não cabem no EDID e ficam de fora.",
                    Certainty.Inferido);
            // DVI aims for dual link but treats single link as safe, so anything above 165 MHz is
            // marked as needing dual link.
            case ConnectionType.Dvi:
                return new LinkCeiling(DviDualClockHz, 165_000_000,
                    "DVI: até 165 MHz em link simples e 330 MHz em link duplo " +
                    "(depende do cabo).", Certainty.Inferido);
            // Any other connection returns a zero clock, which Plan reads as "connection type
            // unknown" and stops.
            default:
                return new LinkCeiling(0, 0, "", Certainty.Desconhecido);
        }
    }

    /// <summary>
    /// Ascending rate ladder; Plan and PlanAtResolution take the rates strictly between the current
    /// and target values from it.
    /// </summary>
    static readonly int[] Steps = [75, 85, 90, 100, 110, 120, 144, 155, 160, 165, 170, 175, 180, 200, 240];

    // Resoluções comuns, oferecidas abaixo da do monitor quando a proporção bate.
    static readonly (int, int)[] Common =
    [
        (3840, 1600), (3440, 1440), (2560, 1080), (1920, 800),
        (3840, 2160), (2560, 1440), (1920, 1080), (1600, 900), (1280, 720),
        (2560, 1600), (1920, 1200), (1680, 1050), (1440, 900)
    ];

    // Taxas testadas na resolução do próprio monitor, da maior para a menor.
    static readonly int[] FullResSteps = [75, 60, 50, 40, 30];

    /// <param name="advanced">false = respeita o que o monitor declara; true = vai até o limite do cabo.</param>
    public static RefreshUnlockAnalysis Plan(MonitorInfo display, AdapterInfo? adapter = null,
                                   bool advanced = false)
    {
        // Em monitor de pé os timings são calculados deitados.
        int oW = display.Vertical ? display.Height : display.Width;
        // On a portrait display the width and height are swapped, so every timing and mode lookup
        // below uses the landscape size.
        int oH = display.Vertical ? display.Width : display.Height;
        RefreshUnlockAnalysis plan = new() { Width = oW, Height = oH };
        // Highest rate Windows already lists at this size; if none are listed, the current rate
        // rounded is used instead (59.94 becomes 60).
        plan.CurrentMaxHz = display.ListedModes(oW, oH).DefaultIfEmpty((int)Math.Round(display.Hz)).Max();

        // Connection types that are never unlocked get a reason text here; all others leave block
        // null.
        string? block = display.Connection switch
        {
            ConnectionType.UsbDisplayLink =>
                "Esta tela está num adaptador USB (DisplayLink, Silicon Motion ou parecido). " +
                "Quem monta a imagem é o chip do adaptador e ele não aceita modos novos; o teto " +
                "dele não muda por programa.",
            ConnectionType.SemFio =>
                "Tela sem fio: a frequência depende do Wi-Fi e do receptor, não dá para destravar.",
            ConnectionType.Virtual =>
                "Tela virtual: não há sinal de vídeo de verdade para destravar.",
            ConnectionType.Interna =>
                "Tela do próprio notebook: o painel interno é ligado direto na placa e o " +
                "DisplayOS não mexe nele, para não arriscar a única tela que sempre funciona.",
            ConnectionType.Vga =>
                "Conexão VGA (analógica): não vale a pena forçar frequência por ela.",
            _ => null
        };
        // An indirect adapter blocks the display even when its connection type is not in the list
        // above.
        if (adapter != null && adapter.IsIndirect && block == null)
            block = "Esta tela sai por um adaptador USB. O chip do adaptador define o teto e não " +
                    "aceita modos novos.";
        // A blocked plan returns with Possible unset and no Link, which the other planners detect
        // through their Link checks.
        if (block != null) { plan.Reason = block; return plan; }

        // Only the default case of LinkLimitFor yields a zero clock, so reaching past this check
        // means the type is known.
        var link = LinkLimitFor(display);
        plan.Link = link;
        if (link.MaxClockHz <= 0)
        {
            plan.Reason = "O Windows não informou o tipo de conexão desta tela; sem isso não dá " +
                          "para calcular um limite seguro.";
            return plan;
        }

        // O que o próprio monitor se declara aceitar, lido do EDID.
        var edid = display.Edid;
        // Stays 0 when the EDID is missing or invalid, and 0 means "monitor limit unknown" in
        // every check below.
        int monitorMax = 0;
        if (edid is { Valid: true })
        {
            monitorMax = edid.MaxVHz;
            // Também vale no modo exato que está na tela agora.
            int exact = edid.DetailedModes.Where(x => x.M.Width == oW && x.M.Height == oH)
                               .Select(x => x.M.Hz).DefaultIfEmpty(0).Max();
            // A detailed mode at the exact current size can be higher than the declared range
            // maximum, so the larger of the two is kept.
            monitorMax = Math.Max(monitorMax, exact);
        }
        plan.MonitorMaxHz = monitorMax;

        // Result for the maximum link clock, stored as LinkMaxHz and used as the default target.
        int linkMax = TimingFormulas.LowestLockedRefresh(oW, oH, link.MaxClockHz, TimingFormulas.CvtRb2, 500);
        if (link.SafeClockHz > 0)
            TimingFormulas.LowestLockedRefresh(oW, oH, link.SafeClockHz, TimingFormulas.CvtRb2, 500);
        plan.LinkMaxHz = linkMax;

        // Normal mode caps the target at the monitor's declared maximum; advanced mode keeps the
        // link value.
        int target = linkMax;
        if (monitorMax > 0 && !advanced)
            target = Math.Min(target, monitorMax);

        // Without a readable EDID maximum, normal mode refuses to plan at all; only advanced mode
        // continues.
        if (monitorMax == 0 && !advanced)
        {
            plan.Reason = "Não consegui ler a faixa de frequência que o monitor aceita (EDID). " +
                          "Sem isso, o DisplayOS só testa acima do normal se você ligar o modo avançado.";
            return plan;
        }

        // The monitor-specific message is used only when a known monitor maximum is at or below
        // the current rate and below the link value; otherwise the connection is blamed.
        if (target <= plan.CurrentMaxHz)
        {
            plan.Reason = monitorMax <= 0 || monitorMax > plan.CurrentMaxHz || monitorMax >= linkMax
                ? $"Já está no máximo que esta conexão aguenta: {plan.CurrentMaxHz} Hz " +
                  $"em {oW} × {oH}."
                : $"Já está no máximo que o monitor declara nesta entrada ({monitorMax} Hz). " +
                  $"O cabo aguentaria até {linkMax} Hz; dá para tentar além pelo modo avançado, por sua conta.";
            return plan;
        }

        // Example: current 60 Hz, target 144 Hz picks 75–120 from Steps and appends 144. In
        // descending order, Take(6) keeps 144, 120, 110, 100, 90 and 85, so rates[0] is always the
        // target.
        var rates = Steps.Where(z => z > plan.CurrentMaxHz && z < target)
                         .Append(target)
                         .Distinct()
                         .OrderByDescending(z => z)
                         .Take(6)
                         .ToList();
        foreach (var hz in rates)
        {
            var t = TimingFormulas.CvtRb2(oW, oH, hz);
            // Comparing with the safe clock, not the maximum, is what marks HDMI modes above 340
            // MHz or DVI modes above 165 MHz.
            bool overSafe = t.PixelClockHz > link.SafeClockHz;
            bool overMonitor = monitorMax > 0 && hz > monitorMax;
            string note = overSafe
                ? (display.Connection == ConnectionType.Dvi ? "precisa de DVI link duplo" : "precisa de HDMI 2.0")
                : overMonitor ? "acima do que o monitor declara" : "dentro do que cabo e monitor aguentam";
            plan.Candidates.Add(new UnlockCandidate(hz, t, note, overSafe, overMonitor));
        }
        // Possible is true whenever at least one rate survived; the target itself is always in the
        // list at this point.
        plan.Possible = plan.Candidates.Count > 0;
        plan.Reason = plan.Possible
            ? $"Hoje: {plan.CurrentMaxHz} Hz. Dá para testar até {rates[0]} Hz em {oW} × {oH} ({link.Text})"
            : "Nada para testar.";
        // Methods are assigned only on this final path, so early returns leave them at the
        // record's initial value.
        plan.Methods = MethodsFor(DetectVendor(adapter?.Name ?? display.AdapterName));
        return plan;
    }

    /// <summary>
    /// Resoluções menores, na mesma proporção da tela, que ganham taxa acima do
    /// que a resolução atual alcança.
    /// </summary>
    public static List<(int Width, int Height, List<int> Hz)> LowerResolutions(MonitorInfo display, AdapterInfo? adapter = null)
    {
        // Each entry is a smaller resolution with the rates it can reach above what the native
        // resolution reaches.
        var result = new List<(int Width, int Height, List<int> Hz)>();
        var full = Plan(display, adapter, true);
        // A blocked or unknown connection has no usable link, so no lower resolutions are offered.
        if (full.Link is not { MaxClockHz: > 0 })
            return result;
        // The bar to beat is the higher of the current rate and the best advanced-mode candidate
        // at native size.
        int fullTop = Math.Max(full.CurrentMaxHz, full.Candidates.Count > 0 ? full.Candidates[0].Hz : 0);
        double aspect = (double)full.Width / full.Height;
        foreach (var (width, height) in Common)
        {
            // Only strictly narrower and no taller sizes are kept, so the native size itself never
            // appears.
            if (width >= full.Width || height > full.Height) continue;
            // Aspect ratio must match within 3% relative. Example: for 3440×1440 (about 2.389),
            // 2560×1080 (about 2.370) differs by about 0.8% and passes, while 1920×1080 (about
            // 1.778) is rejected.
            if (Math.Abs((double)width / height - aspect) / aspect > 0.03) continue;
            int linkMax = TimingFormulas.LowestLockedRefresh(width, height, full.Link.MaxClockHz, TimingFormulas.CvtRb2, 500);
            // Rates must beat fullTop and not exceed this resolution's link result, and are listed
            // highest first.
            var rates = Steps.Concat([144, 165])
                             .Distinct()
                             .Where(z => z > fullTop && z <= linkMax)
                             .OrderByDescending(z => z)
                             .ToList();
            if (rates.Count > 0)
                result.Add((width, height, rates));
        }
        return result;
    }

    /// <summary>
    /// Resolução do PRÓPRIO monitor, na taxa mais alta que o cabo e o monitor
    /// aceitam, para tela que não oferece a resolução nativa.
    /// </summary>
    public static RefreshUnlockAnalysis FullResPlan(MonitorInfo m, AdapterInfo? adapter = null)
    {
        // Advanced mode is used only to get the link, monitor limits and methods; its candidates
        // are not reused.
        var full = Plan(m, adapter, true);
        var plan = new RefreshUnlockAnalysis { Link = full.Link!, MonitorMaxHz = full.MonitorMaxHz, Methods = full.Methods };
        // A valid EDID is needed for a native size; a non-null nat also guarantees Edid is
        // non-null below.
        var nat = m.Edid is { Valid: true } e ? e.Native : null;
        if (nat == null || nat.Width <= 0 || nat.Height <= 0)
        { plan.Reason = "O monitor não informou a resolução dele."; return plan; }
        plan.Width = nat.Width;
        plan.Height = nat.Height;
        // Start rate is the native rate but never below 60: native 75 gives 75, while native 50 or
        // 0 gives 60.
        int top = nat.Hz > 0 ? Math.Max(nat.Hz, 60) : 60; // EDID sem taxa: assume 60
        // If Windows already lists the native size at any rate, there is nothing to add and the
        // method stops.
        plan.CurrentMaxHz = m.ListedModes(nat.Width, nat.Height).DefaultIfEmpty(0).Max();
        if (plan.CurrentMaxHz > 0)
        { plan.Reason = "O Windows já oferece a resolução do monitor."; return plan; }
        // No link or no methods means Plan stopped early; its reason is passed on when it has one.
        if (full.Link is not { MaxClockHz: > 0 } || full.Methods.Count == 0)
        { plan.Reason = string.IsNullOrEmpty(full.Reason) ? "Esta saída não aceita modos novos."
                                                           : full.Reason; return plan; }
        // Descending from top: with top 60, the rates are 60, 50, 40 and 30. Rates whose clock
        // exceeds the link maximum are skipped and the loop goes on to lower ones.
        foreach (var hz in FullResSteps.Where(z => z <= top).OrderByDescending(z => z))
        {
            var t = TimingFormulas.CvtRb2(nat.Width, nat.Height, hz);
            if (t.PixelClockHz <= full.Link.MaxClockHz)
            {
                // Rates under the EDID minimum are kept but flagged, so the caller can treat them
                // as over the monitor's limits.
                bool below = m.Edid!.MinVHz > 0 && hz < m.Edid.MinVHz;
                plan.Candidates.Add(new UnlockCandidate(hz, t, below ? "abaixo do mínimo que o monitor declara" : "resolução do monitor", t.PixelClockHz > full.Link.SafeClockHz, below));
            }
        }
        plan.LinkMaxHz = TimingFormulas.LowestLockedRefresh(nat.Width, nat.Height, full.Link.MaxClockHz,
                                   TimingFormulas.CvtRb2, 500);
        plan.Possible = plan.Candidates.Count > 0;
        // Candidates are listed in descending order, matching the "stops at the first that works"
        // wording.
        plan.Reason = plan.Possible
            ? $"Testa {nat.Width} × {nat.Height} a " +
              $"{string.Join(", ", plan.Candidates.Select(c => c.Hz + " Hz"))}" +
              " e para no primeiro que a tela aceitar."
            : "Nenhuma frequência cabe nesta saída na resolução do monitor.";
        return plan;
    }

    /// <summary>
    /// Frequências acima do que o Windows já oferece numa resolução escolhida,
    /// até o que o cabo aguenta.
    /// </summary>
    public static RefreshUnlockAnalysis PlanAtResolution(MonitorInfo m, AdapterInfo? adapter, int targetWidth, int targetHeight, int maxHz)
    {
        var plan = new RefreshUnlockAnalysis { Width = targetWidth, Height = targetHeight };
        // Native-size analysis in advanced mode; its CurrentMaxHz is also part of the bar the new
        // rates must beat.
        var full = Plan(m, adapter, true);
        plan.Link = full.Link;
        plan.MonitorMaxHz = full.MonitorMaxHz;
        plan.CurrentMaxHz = m.ListedModes(targetWidth, targetHeight).DefaultIfEmpty(0).Max();
        if (full.Link is not { MaxClockHz: > 0 })
        { plan.Reason = full.Reason; return plan; }
        plan.LinkMaxHz = TimingFormulas.LowestLockedRefresh(targetWidth, targetHeight, full.Link.MaxClockHz, TimingFormulas.CvtRb2, 500);
        // maxHz is both the cap and a candidate. Example: maxHz 144, 60 Hz listed here, 75 Hz
        // native and a link value of 200 keep 144, 120 and 110.
        foreach (var hz in Steps.Concat([maxHz])
            .Where(z => z <= maxHz && z > Math.Max(plan.CurrentMaxHz, full.CurrentMaxHz) && z <= plan.LinkMaxHz)
            .Distinct().OrderByDescending(z => z).Take(3))
        {
            var t = TimingFormulas.CvtRb2(targetWidth, targetHeight, hz);
            // The monitor-limit flag compares with the monitor's declared maximum at native size,
            // not at the chosen resolution.
            plan.Candidates.Add(new UnlockCandidate(hz, t, "resolução menor", t.PixelClockHz > full.Link.SafeClockHz, full.MonitorMaxHz > 0 && hz > full.MonitorMaxHz));
        }
        plan.Possible = plan.Candidates.Count > 0;
        plan.Methods = MethodsFor(DetectVendor(adapter?.Name ?? m.AdapterName));
        plan.Reason = plan.Possible
            ? $"{targetWidth} × {targetHeight}: testa {string.Join(", ", plan.Candidates.Select(c => c.Hz + " Hz"))}"
            : "Nada para testar nessa resolução.";
        return plan;
    }

    /// <param name="overLimit">
    /// Aceita passar até 4% do clock nominal do cabo em troca de instabilidade.
    /// </param>
    public static RefreshUnlockAnalysis ExtremePlan(MonitorInfo display, AdapterInfo? adapter, bool overLimit)
    {
        // Starts from the advanced plan so that the floor and the link certainty come from the
        // normal analysis.
        var normal = Plan(display, adapter, true);
        var plan = new RefreshUnlockAnalysis
        {
            Width = normal.Width, Height = normal.Height, CurrentMaxHz = normal.CurrentMaxHz,
            MonitorMaxHz = normal.MonitorMaxHz, Link = normal.Link, LinkMaxHz = normal.LinkMaxHz
        };
        var link = normal.Link;
        if (link is not { MaxClockHz: > 0 })
        { plan.Reason = normal.Reason; return plan; }

        switch (display.Connection)
        {
            case ConnectionType.Hdmi:
            case ConnectionType.Dvi:
                // HDMI needs a confirmed 2.0 port before the signal is squeezed; DVI skips this
                // check.
                if (display.Connection == ConnectionType.Hdmi && link.Certeza != Certainty.Confirmado)
                {
                    plan.Reason = "Primeiro destrave pelo modo normal: o Modo extremo só aperta " +
                                  "o sinal depois que a porta já mostrou que é HDMI 2.0 " +
                                  "(passou de 340 MHz).";
                    return plan;
                }
                int width = plan.Width, height = plan.Height;
                // Example: 600 MHz with overLimit becomes 624 MHz; without it the cable maximum is
                // used as is. Both are capped at the EDID clock limit.
                long limit = Math.Min(overLimit ? (long)(link.MaxClockHz * ExtremeOverLimit) : link.MaxClockHz,
                                      655_350_000);
                // The true flag is the tight variant; looseMax uses false and is normally the
                // lower of the two.
                int tightMax = TimingFormulas.LowestLockedRefresh(width, height, limit,
                    (w, h, hz) => TimingFormulas.ReducedBlankingV1(w, h, hz, true), 240);
                int looseMax = TimingFormulas.LowestLockedRefresh(width, height, limit,
                    (w, h, hz) => TimingFormulas.ReducedBlankingV1(w, h, hz, false), 240);
                // The extreme plan must beat both the listed rate and the best rate normal mode
                // already found.
                int floor = Math.Max(plan.CurrentMaxHz, normal.Possible ? normal.Candidates[0].Hz : 0);
                if (tightMax <= floor)
                {
                    plan.Reason = $"Mesmo com o intervalo mínimo, {width} × {height} não passa de " +
                                  $"{floor} Hz nesta conexão" +
                                  (overLimit ? "." : ". Tente com \"passar até 4% do limite\".");
                    return plan;
                }

                // Sorted in descending order. Example: floor 144, tightMax 165 gives a midpoint of
                // 144 + 22 / 2 = 155; with looseMax 160 the set is 165, 160, 155.
                var rates = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)))
                {
                    tightMax, floor + (tightMax - floor + 1) / 2
                };
                if (looseMax > floor)
                    rates.Add(looseMax);

                // The midpoint can equal the floor when tightMax is floor + 1, so values at or
                // below the floor are filtered out before keeping three.
                foreach (var hz in rates.Where(z => z > floor).Take(3))
                {
                    DisplayTiming[] options =
                    [
                        TimingFormulas.ReducedBlankingV1(width, height, hz, false),
                        TimingFormulas.ReducedBlankingV1(width, height, hz, true)
                    ];
                    // For DisplayPort-like links without a separate safe clock, the maximum counts
                    // as safe.
                    long safe = link.SafeClockHz > 0 ? link.SafeClockHz : link.MaxClockHz;
                    // The loose timing is preferred when it fits under the safe clock; otherwise
                    // the first one that fits under the extended limit is used.
                    var t = options.FirstOrDefault(o => o.PixelClockHz <= safe)
                            ?? options.First(o => o.PixelClockHz <= limit);
                    bool degraded = t.PixelClockHz > safe;
                    // Example: 612 MHz against a 600 MHz safe clock gives "2% acima do teto do
                    // cabo".
                    string excess = degraded ? $", {(t.PixelClockHz / (double)safe - 1) * 100:0.#}% acima do teto do cabo" : "";
                    string formula = t.Formula.ToLowerInvariant() + excess;
                    plan.Candidates.Add(new UnlockCandidate(hz, t, formula, degraded, plan.MonitorMaxHz > 0 && hz > plan.MonitorMaxHz));
                }
                plan.Possible = plan.Candidates.Count > 0;
                plan.Methods = MethodsFor(DetectVendor(adapter?.Name ?? display.AdapterName));
                plan.Reason = $"Hoje: {plan.CurrentMaxHz} Hz. Com o sinal apertado dá para tentar " +
                              $"até {plan.Candidates[0].Hz} Hz em {width} × {height}.";
                return plan;
        }

        // Reached by every connection other than HDMI and DVI, since the switch returns only from
        // those cases.
        plan.Reason = "O Modo extremo é para telas presas no limite do cabo HDMI (ou DVI). " +
                      "Por DisplayPort o cabo tem folga: use o destravar normal.";
        return plan;
    }
}
