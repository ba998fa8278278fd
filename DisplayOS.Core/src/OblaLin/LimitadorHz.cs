/*
 * Builds a Diagnosis that explains what holds one monitor at its current refresh rate. It collects
 * the Hz Windows offers, the EDID range and ready modes, the connection's bandwidth ceiling and
 * earlier lab tests for the same connection and driver. Diagnosticar takes one of three paths: an
 * internal laptop panel returns early, a direct connection gets the full ceiling and cause
 * analysis, and a USB or indirect adapter gets its own verdict. Every path fills a single report
 * object step by step. The full and adapter paths sort the causes by Chance just before returning.
 * HzExtremo picks an unlock rate below any failed test, and HzPreferido picks the rate for the
 * lower-resolution fix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DisplayOS.Core.Unlock;
using DisplayOS.Core.Monitors;
using DisplayOS.Core.Plataforma;
namespace OblaLin;

using DisplayOS.Core;

/// <summary>Descobre o que prende a tela nos Hz atuais e monta o diagnóstico.</summary>
public static class LimitadorHz
{
    /// <summary>Nome de cada categoria de limite.</summary>
    public static string NomeCategoria(Limiter categoria) => categoria switch
    {
        Limiter.NoMaximo => "No máximo",
        Limiter.ModoDeVideo => "Modo de vídeo",
        Limiter.Driver => "Driver de vídeo",
        Limiter.Conexao => "Conexão (porta e cabo)",
        Limiter.Adaptador => "Adaptador",
        Limiter.Monitor => "Monitor",
        _ => "Desconhecido",
    };

    /// <summary>A resolução atual é bem menor que a nativa (aspecto diferente ou área muito menor).</summary>
    public static bool BelowNative(int w, int h, int nw, int nh)
    {
        // A zero or negative size on either side can't be compared, so the answer is "not below"
        // rather than a division by zero.
        if (w <= 0 || h <= 0 || nw <= 0 || nh <= 0)
        {
            return false;
        }

        // Matching or exceeding the native size on both axes is never "below", even if the aspect
        // ratio differs.
        if (w >= nw && h >= nh)
        {
            return false;
        }

        // Either test is enough. Example: 1920×1080 against 3440×1440 gives aspects 1.778 and
        // 2.389, a relative gap of about 0.26, which is above 0.08, so true. 1920×1080 against
        // 2560×1440 has the same aspect, and its area of 2,073,600 is not under 0.45 × 3,686,400 =
        // 1,658,880, so false. 1280×720 against the same native size has an area of 921,600, so
        // true.
        var aspect = (double)w / h;
        var native = (double)nw / nh;
        var aDiffers = Math.Abs(aspect - native) / native > 0.08;
        var areaSmall = (double)w * h < 0.45 * nw * nh;
        return aDiffers || areaSmall;
    }

    /// <summary>
    /// Caller-supplied agora replaces the clock, and it is used only to judge how old the driver
    /// is. edidDeOutroPrograma only adds a cause and never changes the verdict.
    /// </summary>
    public static Diagnosis Diagnosticar(
    MonitorInfo monitor,
    AdapterInfo adapter,
    IReadOnlyList<LabTestResult> resultados,
                               bool edidDeOutroPrograma = false,
                               DateTime? agora = null)
    {
        var now = agora ?? DateTime.Now;
        // A resolução em paisagem (o que o Windows oferece): no monitor em retrato monitor.Width/monitor.Height
        // vêm trocados, e tudo aqui é comparado com esses valores.
        var width = monitor.Vertical ? monitor.Height : monitor.Width;
        var height = monitor.Vertical ? monitor.Width : monitor.Height;

        var report = new Diagnosis
        {
            MonitorId = monitor.Id,
            Monitor = monitor.Name,
            Width = width,
            Height = height,
            CurrentHz = monitor.Hz,
        };

        // Whole Hz for messages and comparisons, so 59.94 becomes 60.
        var current = (int)Math.Round(monitor.Hz);
        // Highest rate Windows lists at this resolution. If the list is empty it falls back to
        // current, so a "faster mode already offered" cause can't appear from nothing.
        var listed = monitor.ListedModes(width, height).DefaultIfEmpty(current).Max();
        var edid = monitor.Edid;
        // An EDID that isn't Valid is treated as absent, which makes edidMax, sameRes and ready
        // all 0. ready > 0 therefore implies edi is not null.
        var edi = edid is { Valid: true } ? edid : null;

        // Teto da faixa vertical declarada no EDID, qualquer resolução
        var edidMax = edi?.MaxVHz ?? 0;

        // Só na resolução atual
        var sameRes = edi is null
            ? 0
            : edi.DetailedModes.Where(x => x.M.Width == width && x.M.Height == height).Select(x => x.M.Hz).DefaultIfEmpty(0).Max();

        // O melhor que o monitor declara (nada declarado ⇒ 0)
        var ready = Math.Max(edidMax, sameRes);

        // Adaptador informa o chip; o driver é do vídeo
        var adapterName = adapter?.Name ?? monitor.AdapterName;

        // Banda em uso (pixelrate): o sinal se mede do monitor, não da porta
        var clockMHz = monitor.PixelRate / 1e6;

        // O que o driver de vídeo oferece nesta resolução / o que ele recusou / o que
        // caiu no teste. Vale só para a conexão atual: outro modo foi outro cabo.
        var connNow = VideoPortDiagnostics.Describe(monitor.Connection);
        // Only this monitor's real mode tests on the same connection description count. The driver
        // version must also match, unless either side doesn't know its version.
        var tests = resultados.Where(r => r.MonitorId == monitor.Id && r.Outcome != TestOutcome.Medicao
            && r.Connection == connNow
            && (adapter?.DriverVersion is null || r.Driver is null || r.Driver == adapter.DriverVersion)).ToList();
        // The first positive measurement in list order is used, not the newest.
        var measured = resultados.FirstOrDefault(r => r.MonitorId == monitor.Id && r.Outcome == TestOutcome.Medicao && r.MeasuredHz > 0);
        var zKey = "O Windows usa agora";

        // These Evidence objects are built once and reused by several causes below.
        var inWindows = new Evidence(
            zKey,
            $"{width} × {height} a {monitor.Hz:0.##} Hz",
            InfoSource.Windows,
            Certainty.Confirmado);

        var listedEv = new Evidence("O Windows oferece nesta resolução", $"até {listed} Hz", InfoSource.Windows, Certainty.Confirmado);
        // The " · driver" suffix is appended only when the adapter reports a version.
        var driverEv = new Evidence("Placa de vídeo", adapterName + (adapter?.DriverVersion is { } aV ? " · driver " + aV : ""), InfoSource.Driver, Certainty.Confirmado);
        var connEv = new Evidence("Conexão", VideoPortDiagnostics.Describe(monitor.Connection), InfoSource.Windows, Certainty.Confirmado);
        // Left null when nothing was measured. It is read only where measured is not null.
        Evidence? measEv = measured is null
            ? null
            : new Evidence("Medido na placa de vídeo", $"{measured.MeasuredHz:0.00} Hz em {measured.At:dd/MM HH:mm}", InfoSource.Medicao, Certainty.Confirmado);

        // Fora de adaptador USB, o teto vem do painel, da conexão e do driver
        if (monitor.Connection != ConnectionType.UsbDisplayLink && adapter is not { IsIndirect: true })
        {
            // Laptop panels end here with a single ceiling, and no unlock is ever proposed for
            // them.
            if (monitor.Connection == ConnectionType.Interna)
            {
                report.Verdict = Limiter.Monitor;
                report.Headline = $"Tela do notebook em {current} Hz: o painel interno define o teto.";
                report.Ceilings.Add(new Ceiling("Painel do notebook", listed, "o que o Windows oferece", Certainty.Confirmado, true));
                report.Causes.Add(new Cause(
                    Limiter.Monitor,
                    "Painel interno",
                    "A tela do notebook é ligada direto na placa. O DisplayOS não força frequência nela, para não arriscar a única tela que sempre funciona.",
                    90,
                    new List<Evidence> { connEv, listedEv }));

                // Only a mode Windows already offers is suggested, never a created one.
                if (listed > current)
                {
                    report.BestFix = new Fix(
                        $"Subir para {listed} Hz",
                        $"O Windows já oferece {listed} Hz nesta tela.",
                        SuggestedAction.Otimizar);
                }

                return report;
            }

            // Capacidade de banda da conexão: o menu declara o clock do cabo. O teto
            // que importa é o menor entre o declarado e o que o sinal atual consegue
            // (no HDMI 1.4, o teto de banda dá mais Hz na resolução pequena).
            var linkInfo = ConnectionLimits.Plan(monitor, adapter, true);
            // linkMaxHz can be raised further down. linkHz stays the Hz computed from the safe
            // clock at this resolution with CvtRb2 timings, or the plan's maximum when no safe
            // clock is known.
            var link = linkInfo.Link;
            var linkMaxHz = linkInfo.LinkMaxHz;
            // linkHz is read only by the "maybe HDMI 1.4" cause.
            var linkHz = link is not null && link.SafeClockHz > 0
                ? TimingFormulas.LowestLockedRefresh(width, height, link.SafeClockHz, TimingFormulas.CvtRb2)
                : linkMaxHz;

            // Faixa que o monitor aceita, ou o modo pronto mais rápido nesta resolução
            if (ready > 0)
            {
                // ready > 0 guarantees edi exists, which is why edi! holds here. The note cites
                // the EDID range unless a ready mode beats the range's top.
                report.Ceilings.Add(new Ceiling(
                    "Monitor",
                    ready,
                    sameRes <= edidMax ? $"faixa do EDID: {edi!.MinVHz}–{edidMax} Hz" : $"modo pronto de {sameRes} Hz no EDID",
                    Certainty.Confirmado,
                    false));
            }

            var above = linkMaxHz > 0 && listed > linkMaxHz;
            // True only for HDMI or DVI links that already pass more than estimated.
            var usbc = above && monitor.Connection switch { ConnectionType.Hdmi or ConnectionType.Dvi => true, _ => false };
            // An accepted test at exactly listed Hz, at this resolution, points to the tightened
            // signal of the extreme mode.
            var overdriven = usbc && tests.Any(r => r.Outcome == TestOutcome.Aceito && r.Width == width && r.Height == height && r.Hz == listed);
            if (above)
            {
                linkMaxHz = listed;
            }

            var labelConn = VideoPortDiagnostics.Describe(monitor.Connection);
            // Suffix for the connection ceiling: the extreme-mode note takes priority over the
            // "faster than estimated" note.
            var clockNote = overdriven
                ? " · com o sinal apertado do Modo extremo"
                : above ? " · a porta já passa disso (mais rápida que o estimado)" : "";
            // No connection ceiling is shown when the link maximum is unknown (0).
            if (linkMaxHz > 0)
            {
                report.Ceilings.Add(new Ceiling(
                    "Conexão",
                    linkMaxHz,
                    $"{labelConn}: {link!.MaxClockHz / 1e6:0} MHz" + clockNote,
                    link.Certeza,
                    false));
            }

            // Teto do driver: nunca é menor que o que ele já oferece agora
            report.Ceilings.Add(new Ceiling(
                "Driver (Windows)",
                listed,
                "maior frequência oferecida nesta resolução",
                Certainty.Confirmado,
                false));

            // "Em uso" is shown for comparison but is excluded from choosing the limiter.
            report.Ceilings.Add(new Ceiling("Em uso", current, "modo ativo agora", Certainty.Confirmado, false));

            // Lowest positive ceiling among Monitor, Conexão and Driver. With none positive it
            // falls back to current.
            var lowestCeiling = report.Ceilings.Where(c => c.Label != "Em uso" && c.Hz > 0).Select(c => c.Hz).DefaultIfEmpty(current).Min();
            // Ties go to Conexão, then Monitor, then Driver. For example, Conexão 144, Monitor 144
            // and Driver 144 pick Conexão. Driver is the default when nothing matches.
            var limiter = new[] { "Conexão", "Monitor", "Driver (Windows)" }
                .First(label => report.Ceilings.Any(c => c.Label == label && c.Hz == lowestCeiling) || label == "Driver (Windows)");
            // Only the chosen label is flagged Limiting. The list is sorted by Hz ascending, and
            // at equal Hz "Em uso" comes first.
            report.Ceilings = report.Ceilings.Select(c => c with { Limiting = c.Label == limiter }).OrderBy(c => c.Hz).ThenBy(c => c.Label == "Em uso" ? 0 : 1).ToList();

            // Only the newest result per Hz at this resolution is kept, so a later outcome at the
            // same rate replaces an older one.
            var cresultados = tests.Where(r => r.Width == width && r.Height == height).GroupBy(r => r.Hz).Select(g => g.OrderByDescending(r => r.At).First()).ToList();
            var recusados = cresultados.Where(r => r.Outcome == TestOutcome.RecusadoPeloDriver).Select(r => r.Hz).OrderByDescending(hz => hz).ToList();
            var revertidos = cresultados.Where(r => r.Outcome == TestOutcome.Revertido).Select(r => r.Hz).OrderByDescending(hz => hz).ToList();

            // Causa: o modo em uso é mais lento que o que o Windows já oferece
            if (listed > current)
            {
                // A faster mode exists but isn't selected. This cause has the second-highest fixed
                // chance here (95), and it steers the verdict to ModoDeVideo unless the resolution
                // is below native.
                report.Causes.Add(new Cause(
                    Limiter.ModoDeVideo,
                    $"Escolhido {current} Hz, mas o Windows já oferece {listed} Hz",
                    "O modo de vídeo em uso não é o mais rápido disponível. Isso acontece depois de trocar de cabo, de porta ou de driver: o Windows volta para um modo conhecido.",
                    95,
                    new List<Evidence> { inWindows, listedEv }));

                report.OtherFixes.Add(new Fix($"Usar {listed} Hz", $"Só escolher {width} × {height} a {listed} Hz. Não precisa destravar nada.", SuggestedAction.Otimizar));
            }

            // Causa: o EDID declara mais do que o driver oferece
            var wantedCeiling = Math.Min(ready > 0 ? ready : int.MaxValue, linkMaxHz > 0 ? linkMaxHz : int.MaxValue);
            // wantedCeiling is the lower of ready and linkMaxHz, ignoring zeros, and int.MaxValue
            // means neither is known. Example: ready 165, link 144, listed 120 gives 144 > 120, so
            // the causes below apply.
            if (wantedCeiling != int.MaxValue && wantedCeiling > listed)
            {
                // A ready EDID mode above what is offered, and still within the link, points at
                // the driver hiding it. Otherwise the mode is treated as missing from the
                // monitor's list.
                if (sameRes > listed && sameRes <= (linkMaxHz > 0 ? linkMaxHz : int.MaxValue))
                {
                    report.Causes.Add(new Cause(
                        Limiter.Driver,
                        $"O monitor traz um modo de {sameRes} Hz que o driver escondeu",
                        "O EDID do monitor já tem esse modo pronto, cabe na conexão, e mesmo assim o driver de vídeo não oferece. É comum na Intel e em notebooks: o driver aplica limites próprios. Dá para contornar entregando ao driver um EDID com o modo (Destravar Hz).",
                        85,
                        new List<Evidence>
                            {
                                new("Modo pronto no EDID", $"{width} × {height} a {sameRes} Hz", InfoSource.Edid, Certainty.Confirmado),
                                listedEv,
                                driverEv,
                            }));
                }
                else
                {
                    // The bandwidth evidence computes the CvtRb2 pixel clock for wantedCeiling
                    // against the link's maximum clock. It shows 0 MHz when no link is known.
                    report.Causes.Add(new Cause(
                        Limiter.ModoDeVideo,
                        $"Falta o modo de {wantedCeiling} Hz na lista do monitor",
                        $"{(ready > 0 ? $"O monitor aceita uma faixa até {ready} Hz, mas" : "O monitor não informa a faixa que aceita e")} só traz prontos os modos mais lentos. O driver só oferece o que está na lista. Criando o modo (Destravar Hz), ele passa a aparecer.",
                        75,
                        new List<Evidence>
                        {
                            new("Faixa que o monitor aceita", ready > 0 ? $"até {ready} Hz" : "não informada", InfoSource.Edid, ready > 0 ? Certainty.Confirmado : Certainty.Desconhecido),
                            listedEv,
                            new($"Banda para {wantedCeiling} Hz", $"{TimingFormulas.CvtRb2(width, height, wantedCeiling).PixelClockHz / 1e6:0} MHz de {(link?.MaxClockHz ?? 0) / 1e6:0} MHz", InfoSource.Calculo, link?.Certeza ?? Certainty.Desconhecido),
                        }));
                }

                // Refused and reverted tests are reported only when something above listed looked
                // reachable.
                if (recusados.Count > 0)
                {
                    report.Causes.Add(new Cause(
                        Limiter.Driver,
                        "O driver recusou modos testados aqui",
                        "Nos testes deste computador, o modo foi instalado e o driver não ofereceu a frequência. O driver filtra por limites internos (banda que ele acha que a porta tem, ou faixa do monitor).",
                        70,
                        recusados.Select(hz => new Evidence("Recusado pelo driver", $"{width} × {height} a {hz} Hz", InfoSource.Teste, Certainty.Confirmado)).ToList()));
                }

                if (revertidos.Count > 0)
                {
                    report.Causes.Add(new Cause(
                        Limiter.Monitor,
                        "A tela não aguentou frequências testadas",
                        "O modo ligou, mas não foi confirmado (tela preta, piscando ou imagem ruim). O monitor ou o cabo não seguram essa frequência na prática.",
                        65,
                        revertidos.Select(hz => new Evidence("Revertido no teste", $"{width} × {height} a {hz} Hz", InfoSource.Teste, Certainty.Confirmado)).ToList()));
                }
            }

            // A conexão parece o limite do que está aberto
            var monitorBlocks = ready == 0 || ready > linkMaxHz;
            // The connection is blamed when listed is within 2 Hz of the link maximum and the
            // monitor either declares nothing or declares more than the link carries. Example:
            // link 120, listed 119, ready 144. When linkMaxHz was lifted to listed, the 2 Hz
            // condition always holds.
            if (linkMaxHz > 0 && listed >= linkMaxHz - 2 && monitorBlocks)
            {
                var ceiling = new List<Evidence> { connEv };
                // The bandwidth in use is "Confirmado" only when Windows reported a pixel rate.
                // Otherwise only the link's maximum and its own certainty are shown.
                ceiling.Add(new Evidence(
                    "Banda em uso",
                    clockMHz > 0 ? $"{clockMHz:0} MHz de {link!.MaxClockHz / 1e6:0} MHz" : $"teto de {link!.MaxClockHz / 1e6:0} MHz",
                    InfoSource.Windows,
                    clockMHz > 0 ? Certainty.Confirmado : link.Certeza));

                if (ready > 0)
                {
                    ceiling.Add(new Evidence("O monitor aceitaria", $"até {ready} Hz", InfoSource.Edid, Certainty.Confirmado));
                }

                // The HDMI text names the 1.4 and 2.0 bandwidth limits. Other connection types get
                // a generic sentence.
                report.Causes.Add(new Cause(
                    Limiter.Conexao,
                    $"A conexão chegou no limite: {listed} Hz em {width} × {height}",
                    monitor.Connection == ConnectionType.Hdmi
                        ? "O HDMI tem um teto de banda (1.4: 340 MHz; 2.0: 600 MHz). Nesta resolução, mais Hz não cabem no cabo. Para ir além: resolução menor do mesmo formato, ou uma saída DisplayPort/USB-C com vídeo."
                        : "Mais Hz nesta resolução não cabem na banda desta conexão.",
                    90,
                    ceiling));
            }
            else if (monitor.Connection == ConnectionType.Hdmi && (link is null || link.Certeza != Certainty.Confirmado) && linkHz < wantedCeiling && linkHz >= listed - 2)
            {
                // 340 MHz (HDMI 1.4) só aparece porque foi adotado, não medido na porta.
                // Se a frequência que o monitor pede também cai nesse teto, a dúvida
                // pode ser sobre a tela, não sobre a porta.
                report.Causes.Add(new Cause(
                    Limiter.Conexao,
                    "A porta ou o cabo pode ser HDMI 1.4",
                    $"O sinal atual cabe no HDMI 1.4 (até 340 MHz), então não dá para saber se a porta é 2.0. Se for 1.4, ou se o cabo for antigo, o teto fica em {linkHz} Hz nesta resolução. Um cabo HDMI 2.0 certificado (Premium High Speed) tira a dúvida.",
                    55,
                    new List<Evidence> { connEv, new("Sinal atual", $"{clockMHz:0} MHz", InfoSource.Windows, Certainty.Confirmado) }));
            }

            // Only adds a cause with chance 50; the verdict is decided further down.
            if (edidDeOutroPrograma)
            {
                report.Causes.Add(new Cause(
                    Limiter.Driver,
                    "Existe um EDID no registro gravado por outro programa",
                    "Um EDID personalizado (por exemplo, do CRU) está no registro do Windows. Ele tem prioridade e pode estar tirando ou limitando modos.",
                    50,
                    new List<Evidence> { new("EDID no registro", "presente, não criado pelo DisplayOS", InfoSource.Windows, Certainty.Confirmado) }));
            }

            if (adapter?.DriverDate is { } driverDate && now - driverDate > TimeSpan.FromDays(730))
            {
                report.Causes.Add(new Cause(
                    Limiter.Driver,
                    "Driver de vídeo antigo",
                    $"O driver é de {driverDate:MM/yyyy}. Drivers mais novos costumam corrigir limites de banda e de faixa, principalmente na Intel.",
                    30,
                    new List<Evidence>
                    {
                        new("Data do driver", driverDate.ToString("dd/MM/yyyy"), InfoSource.Driver, Certainty.Confirmado),
                        driverEv,
                    }));
            }

            // Compares against the Windows Hz recorded at measurement time, or the current Hz if
            // none was recorded, and only at the same resolution. Example: Windows at 144 with
            // 119.98 measured differs by 24, which is over 1.5.
            if (measured is { MeasuredHz: { } medido } && Math.Abs(medido - (measured.WindowsHz ?? monitor.Hz)) > 1.5 && measured.Width == width && measured.Height == height)
            {
                report.Causes.Add(new Cause(
                    Limiter.Driver,
                    "A frequência medida não bate com a do Windows",
                    $"Na medição, o Windows dizia {measured.WindowsHz ?? monitor.Hz:0.##} Hz, mas a placa de vídeo entregou {medido:0.00} Hz. Pode ser economia de energia, modo de compatibilidade ou um driver aplicando outro modo.",
                    60,
                    new List<Evidence> { inWindows, measEv! }));
            }

            // Resolução menor do mesmo formato, onde cabem mais Hz
            var scale = ConnectionLimits.LowerResolutions(monitor, adapter).FirstOrDefault();
            // True when listed is within 1 Hz of what the monitor declares, meaning the EDID
            // itself is the cap.
            var ceilingTest = ready > 0 && listed >= ready - 1;

            // Só os Hz são diferentes: a resolução atual também pode ser a opção.
            var keepCur = ConnectionLimits.Plan(monitor, adapter, false);
            // Plan with false keeps the current resolution. Its first candidate is the rate the
            // link allows here, or 0 when not possible.
            var curMaxHz = keepCur.Possible ? keepCur.Candidates[0].Hz : 0;

            // Com modos já recusados ou revertidos, o destravamento fica abaixo deles
            var extreme = recusados.Count > 0 || revertidos.Count > 0
                ? HzExtremo(curMaxHz, recusados.Concat(revertidos).ToList(), listed)
                : curMaxHz;

            // Resolução nativa maior: subir os Hz nesta resolução é errar o problema
            var nativo = edi?.Native;

            // Resolution below native overrides every other verdict, since raising Hz at the wrong
            // resolution misses the problem.
            if (nativo is not null && BelowNative(width, height, nativo.Width, nativo.Height))
            {
                // Whether Windows lists any mode at the native size decides between simply
                // switching resolution and forcing it.
                var Historico = monitor.ListedModes(nativo.Width, nativo.Height).Any();
                report.Verdict = Limiter.Conexao;
                report.Headline = $"A tela está em {width} × {height}, mas o monitor é de {nativo.Width} × {nativo.Height}. Primeiro a resolução, depois os Hz.";
                // Insert(0) only matters until the final sort. Its chance of 96 still ranks it
                // above every other fixed chance in this path.
                report.Causes.Insert(0, new Cause(
                    Limiter.Conexao,
                    "Resolução abaixo da do monitor",
                    Historico
                        ? "O Windows já oferece a resolução do monitor, mas escolheu uma menor. A imagem fica esticada e sem nitidez. Subir Hz nesta resolução não resolve."
                        : "O Windows não oferece a resolução do monitor nesta conexão. Quando dois monitores estão no mesmo aparelho USB-C, eles dividem uma única saída de vídeo: o segundo fica com o que sobra e cai para uma resolução pequena. Subir Hz aqui piora, porque gasta ainda mais da banda dividida.",
                    96,
                    new List<Evidence> { inWindows, new("O monitor é de", $"{nativo.Width} × {nativo.Height}", InfoSource.Edid, Certainty.Confirmado), connEv }));
                // The forced fix passes the native size with a null Hz. Without native modes
                // listed, the text describes trying from 75 down to 30 Hz.
                report.BestFix = Historico
                    ? new Fix($"Usar {nativo.Width} × {nativo.Height}", "Abra o Assistente de Conexão e toque em Arrumar tudo: ele põe cada tela na resolução dela.", SuggestedAction.TrocarConexao)
                    : new Fix(
                    $"Forçar {nativo.Width} × {nativo.Height}",
                    "Em Destravar Hz, o DisplayOS cria a resolução do monitor numa frequência que caiba nesta saída (de 75 até 30 Hz) e para na primeira que a tela aceitar. Se apagar, volta sozinha.",
                    SuggestedAction.Destravar,
                    nativo.Width,
                    nativo.Height,
                    null);

                // Without native modes, a separate output is also suggested, and unlocking Hz is
                // discouraged.
                if (!Historico)
                {
                    report.OtherFixes.Add(new Fix(
                        "Dar uma saída própria a este monitor",
                        "Num aparelho com duas saídas HDMI, ligue o ultrawide na saída mais forte (4K) e o monitor menor na outra. Ou ligue este monitor numa saída só dele. Não destrave Hz nesta resolução.",
                        SuggestedAction.TrocarConexao));
                }
            }
            else if (listed > current)
            {
                // Reached only when the resolution is fine and a faster listed mode exists.
                report.Verdict = Limiter.ModoDeVideo;
                report.Headline = $"Preso em {current} Hz porque o modo escolhido não é o mais rápido: o Windows já oferece {listed} Hz.";
                report.BestFix = new Fix(
                    $"Usar {width} × {height} a {listed} Hz",
                    "É só aplicar o modo que já existe (volta sozinho se a tela apagar).",
                    SuggestedAction.Otimizar);
            }
            else if (extreme > listed)
            {
                // The first Driver or ModoDeVideo cause, in insertion order, names the verdict,
                // defaulting to ModoDeVideo. Min with wantedCeiling falls back to curMaxHz when
                // wantedCeiling is int.MaxValue.
                var driverCeiling = report.Causes.FirstOrDefault(c => c.Category is Limiter.Driver or Limiter.ModoDeVideo);
                report.Verdict = driverCeiling?.Category ?? Limiter.ModoDeVideo;
                report.Headline = driverCeiling?.Category == Limiter.Driver
                    ? $"Preso em {current} Hz porque o driver de vídeo não oferece mais, mesmo com cabo e monitor aguentando {Math.Min(curMaxHz, wantedCeiling)} Hz."
                    : $"Preso em {current} Hz porque o modo mais rápido não está na lista do monitor. Cabo e monitor aguentam {Math.Min(curMaxHz, wantedCeiling)} Hz.";
                // Unlocks at extreme, which HzExtremo keeps below any refused or reverted rate.
                report.BestFix = new Fix(
                    $"Destravar {extreme} Hz em {width} × {height}",
                    "O DisplayOS cria o modo, liga a tela nele e pergunta se ficou bom. Sem resposta, volta sozinho.",
                    SuggestedAction.Destravar,
                    width,
                    height,
                    extreme);
            }
            else if (linkMaxHz > 0 && listed >= linkMaxHz - 2 && !ceilingTest)
            {
                // Connection at its limit while the EDID isn't the cap: suggest a smaller
                // resolution with the same aspect.
                report.Verdict = Limiter.Conexao;
                report.Headline = $"Preso em {current} Hz porque a conexão {VideoPortDiagnostics.Describe(monitor.Connection)} chegou no limite nesta resolução.";
                // The first lower resolution is used. Without any Hz list there is no best fix,
                // only the other fixes.
                var scaleHz = scale.Hz;
                if (scaleHz != null && scaleHz.Count > 0)
                {
                    // The rate comes from HzPreferido, so 165 or 144 win over the list's first
                    // entry.
                    report.BestFix = new Fix(
                        $"{scaleHz[0]} Hz em {scale.Width} × {scale.Height}",
                        "Mesma proporção de tela, resolução menor: cabe mais Hz no mesmo cabo. Bom para jogo e vídeo; a resolução cheia continua salva.",
                        SuggestedAction.DestravarResolucao,
                        scale.Width,
                        scale.Height,
                        HzPreferido(scaleHz));
                }

                // A DisplayPort or USB-C alternative is always added in this case, whether or not
                // a best fix exists.
                report.OtherFixes.Add(new Fix(
                    "Usar uma saída DisplayPort ou USB-C com vídeo",
                    "Tem bem mais banda que o HDMI: dá para ter resolução cheia e mais Hz, se o monitor e o computador tiverem essa entrada.",
                    SuggestedAction.TrocarConexao));
            }
            else if (ceilingTest)
            {
                // Inserted at the front, but the final sort orders it by its chance of 85.
                report.Verdict = Limiter.Monitor;
                report.Headline = $"{current} Hz é o máximo que o monitor declara para {width} × {height}.";
                report.Causes.Insert(0, new Cause(
                    Limiter.Monitor,
                    "O monitor declara este máximo",
                    "O EDID do monitor não passa disso. Dá para tentar além no modo avançado do Destravar Hz, por sua conta: muitos monitores não aceitam.",
                    85,
                    new List<Evidence> { new("O monitor declara", $"até {ready} Hz", InfoSource.Edid, Certainty.Confirmado), listedEv }));
            }
            else
            {
                // Nothing above applies: already at the maximum.
                report.Verdict = Limiter.NoMaximo;
                report.Headline = $"{current} Hz está no máximo do que esta tela consegue nesta conexão.";
            }

            // Sempre que não tem causa, explica o que o teste mostrou
            if (report.Verdict is not Limiter.ModoDeVideo && listed <= current && report.Causes.Count == 0)
            {
                // Filled only when no cause was found and no faster listed mode exists, so the
                // report never shows an empty cause list in that case.
                report.Causes.Add(new Cause(
                    Limiter.NoMaximo,
                    "Tudo no teto",
                    "O modo em uso já é o mais rápido possível com este monitor, cabo e driver.",
                    80,
                    new List<Evidence> { inWindows, listedEv, connEv }));
            }

            // A measurement is suggested whenever none exists for this monitor.
            if (measured is null)
            {
                report.OtherFixes.Add(new Fix(
                    "Medir a frequência real",
                    "Confere, quadro a quadro, se a placa de vídeo entrega mesmo o que o Windows diz.",
                    SuggestedAction.Medir));
            }

            // Same two-year age test as the "old driver" cause, here adding the update suggestion.
            if (adapter?.DriverDate is { } apointer && now - apointer > TimeSpan.FromDays(730))
            {
                report.OtherFixes.Add(new Fix(
                    "Atualizar o driver de vídeo",
                    "Pelo site do fabricante da placa (" + adapterName + ").",
                    SuggestedAction.AtualizarDriver));
            }

            // The sort is stable, so causes with the same Chance keep the order they were added
            // in.
            report.Causes = report.Causes.OrderByDescending(c => c.Chance).ToList();
            return report;
        }

        // Adaptador USB (DisplayLink e parecidos): o chip dele define o teto.
        report.Verdict = Limiter.Adaptador;
        // Reached for DisplayLink connections or adapters marked IsIndirect. The chip is the
        // ceiling, so no unlock or timing analysis runs.
        report.Headline = $"Preso em {current} Hz pelo adaptador USB: o chip dele monta a imagem e define o teto.";
        // The adapter's ceiling is the current Hz itself.
        report.Ceilings.Add(new Ceiling("Adaptador USB", current, "o chip comprime a imagem pela USB", Certainty.Confirmado, true));
        if (ready > 0)
        {
            report.Ceilings.Add(new Ceiling("Monitor", ready, "o que o EDID declara", Certainty.Confirmado, false));
        }

        report.Causes.Add(new Cause(
            Limiter.Adaptador,
            "O adaptador USB limita a frequência",
            "Neste tipo de adaptador (DisplayLink e parecidos) não há sinal direto da placa de vídeo: o chip do adaptador recebe a imagem comprimida pela USB e a redesenha. O teto vem do chip e não muda por programa nenhum.",
            95,
            new List<Evidence> { connEv, driverEv, inWindows, listedEv }));

        // Only when the EDID declares more than the current rate.
        if (ready > current)
        {
            report.Causes.Add(new Cause(
                Limiter.Adaptador,
                $"O monitor aguentaria {ready} Hz numa saída direta",
                $"O EDID deste monitor declara até {ready} Hz. Ligado direto no computador (HDMI, DisplayPort ou USB-C com vídeo), ele pode usar isso.",
                80,
                new List<Evidence> { new("O monitor declara", $"até {ready} Hz", InfoSource.Edid, Certainty.Confirmado) }));
        }

        // This fix is replaced below when a Silicon Motion chip drives more than 2560×1440.
        report.BestFix = new Fix(
            "Ligar este monitor numa saída direta",
            "Use a saída HDMI, DisplayPort ou USB-C com vídeo do computador para este monitor, e deixe no adaptador USB a tela que menos precisa de Hz.",
            SuggestedAction.TrocarConexao);

        var anyd = adapter is { IsSiliconMotion: true };
        // The product is computed in long. 3840×2160 = 8,294,400 exceeds 3,686,400 and triggers
        // this, while exactly 2560×1440 does not.
        if (anyd && width * (long)height > 2560L * 1440L)
        {
            report.Headline = $"A imagem fica borrada porque o adaptador Silicon Motion encolhe {width} × {height} antes de mandar ao monitor.";
            // The front insert also wins the sort, because 97 is the highest chance in this path.
            report.Causes.Insert(0, new Cause(
                Limiter.Adaptador,
                $"O adaptador não manda {width} × {height} de verdade",
                "O Windows mostra a resolução cheia, mas adaptadores com chip Silicon Motion mandam no máximo 2560 × 1440 a 60 Hz na saída 4K e 1920 × 1080 na saída 2K. O chip encolhe a imagem e o monitor estica de volta: o texto fica borrado e a cor lavada. Confira no menu do monitor (Informação): a resolução recebida aparece lá.",
                97,
                new List<Evidence>
                {
                    inWindows,
                    new("Chip do adaptador", "Silicon Motion", InfoSource.Driver, Certainty.Confirmado),
                    new("Máximo real do chip", "2560 × 1440 a 60 Hz (saída 4K) · 1920 × 1080 (saída 2K)", InfoSource.Calculo, Certainty.Inferido),
                }));

            report.BestFix = new Fix(
                "Trocar por adaptador DisplayLink ou ligar direto",
                $"Um adaptador com chip DisplayLink DL-6950 manda {width} × {height} de verdade a 60 Hz. Melhor ainda: ligar este monitor numa saída de vídeo direta do computador.",
                SuggestedAction.TrocarConexao);

            report.OtherFixes.Add(new Fix(
                "Usar uma resolução que o adaptador manda inteira",
                "1920 × 1080 (fica nítido, com faixas pretas ou esticado, conforme o menu do monitor).",
                SuggestedAction.Nenhuma));
        }

        // Same stable sort by chance as the direct-connection path.
        report.Causes = report.Causes.OrderByDescending(c => c.Chance).ToList();
        return report;
    }

    /// <summary>Escolhe a frequência de destravamento: fica abaixo da menor já recusada
    /// ou revertida no teste.</summary>
    private static int HzExtremo(int curMaxHz, List<int> refused, int listed)
    {
        // When the plan doesn't exceed what is already offered, 0 means there is nothing to
        // unlock. The caller only unlocks when the result is above listed.
        if (curMaxHz <= listed)
        {
            return 0;
        }

        // The caller passes a non-empty list, so int.MaxValue only guards the empty case.
        var minRefused = refused.DefaultIfEmpty(int.MaxValue).Min();
        // The plan's rate is used as is when it stays below every failed test.
        if (curMaxHz < minRefused)
        {
            return curMaxHz;
        }

        // Otherwise, the highest common rate between listed and the lowest failure is chosen.
        // Example: listed 60, plan 144, failures at 120 and 100 give minRefused 100, so the result
        // is 90. If nothing fits, 0 comes back and no unlock is offered.
        return new[] { 75, 85, 90, 100, 110, 120, 144, 155, 160, 165, 170, 175, 180, 200, 240 }.Where(hz => hz > listed && hz < minRefused).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Prefers 165, then 144, otherwise the first entry. The caller checks that the list is
    /// non-empty before calling.
    /// </summary>
    private static int HzPreferido(List<int> hz)
    {
        if (hz.Contains(165))
        {
            return 165;
        }

        return hz.Contains(144) ? 144 : hz[0];
    }
}
