using System;
using System.Collections.Generic;
using System.Linq;

using ObfLa;
namespace OblaLin;

using DisplayOS.Core;

/// <summary>Descobre o que prende a tela nos Hz atuais e monta o diagnóstico.</summary>
public static class LimitadorHz
{
    /// <summary>Nome de cada categoria de limite.</summary>
    public static string NomeCategoria(T006 categoria) => categoria switch
    {
        T006.NoMaximo => "No máximo",
        T006.ModoDeVideo => "Modo de vídeo",
        T006.Driver => "Driver de vídeo",
        T006.Conexao => "Conexão (porta e cabo)",
        T006.Adaptador => "Adaptador",
        T006.Monitor => "Monitor",
        _ => "Desconhecido",
    };

    /// <summary>A resolução atual é bem menor que a nativa (aspecto diferente ou área muito menor).</summary>
    public static bool BelowNative(int w, int h, int nw, int nh)
    {
        // Any non-positive size returns false and also keeps the divisions below from dividing by
        // zero.
        if (w <= 0 || h <= 0 || nw <= 0 || nh <= 0)
        {
            return false;
        }

        // Matching or exceeding native on both axes is never below native, whatever the aspect.
        if (w >= nw && h >= nh)
        {
            return false;
        }

        var a1 = (double)w / h;
        var native = (double)nw / nh;
        // Aspect counts as different above 8% relative to the native aspect. Example: 1920 × 1080
        // (1.778) on a 2560 × 1080 panel (2.370) differs by about 25%.
        var aDiffers = Math.Abs(a1 - native) / native > 0.08;
        // Area under 45% of native also counts. Example: 2560 × 1440 on 3840 × 2160 is 3,686,400
        // of 8,294,400, about 44%, so it is below native even with the same aspect.
        var areaSmall = (double)w * h < 0.45 * nw * nh;
        return aDiffers || areaSmall;
    }

    public static T013 Diagnosticar(
    T039 tela,
    T040 adapter,
    IReadOnlyList<T019> resultados,
                               bool edidDeOutroPrograma = false,
                               DateTime? agora = null)
    {
        var monitor = tela;
        // A caller can pass a fixed clock so the driver-age check is repeatable.
        var now = agora ?? DateTime.Now;
        // A resolução em paisagem (o que o Windows oferece): no monitor em retrato monitor.Width/monitor.Height
        // vêm trocados, e tudo aqui é comparado com esses valores.
        var width = monitor.Vertical ? monitor.Height : monitor.Width;
        var height = monitor.Vertical ? monitor.Width : monitor.Height;

        var report = new T013
        {
            MonitorId = monitor.Id,
            Monitor = monitor.Name,
            Width = width,
            Height = height,
            CurrentHz = monitor.Hz,
        };

        // Rounded once for every integer comparison. Example: 59.94 Hz becomes 60.
        var current = (int)Math.Round(monitor.Hz);
        // Highest Hz the OS lists at this resolution. When it lists nothing, current stands in, so
        // listed > current cannot come from an empty list.
        var listed = monitor.M0069(width, height).DefaultIfEmpty(current).Max();
        var edid = monitor.Edid;
        // An invalid EDID is treated as absent, which makes edidMax, sameRes and ready all 0.
        var edi = edid is { Valid: true } ? edid : null;

        // Teto da faixa vertical declarada no EDID, qualquer resolução
        var edidMax = edi?.MaxVHz ?? 0;

        // Só na resolução atual
        var sameRes = edi is null
            ? 0
            : edi.DetailedModes.Where(x => x.Item1.Width == width && x.Item1.Height == height).Select(x => x.Item1.Hz).DefaultIfEmpty(0).Max();

        // O melhor que o monitor declara (nada declarado ⇒ 0)
        var ready = Math.Max(edidMax, sameRes);

        // Adaptador informa o chip; o driver é do vídeo
        var adapterName = adapter?.Name ?? monitor.AdapterName;

        // Banda em uso (pixelrate): o sinal se mede do monitor, não da porta
        var clockMHz = monitor.PixelRate / 1e6;

        // O que o driver de vídeo oferece nesta resolução / o que ele recusou / o que
        // caiu no teste. Vale só para a conexão atual: outro modo foi outro cabo.
        var connNow = T005.M0005(monitor.Connection);
        // Measurements are excluded. Results must come from the same connection. A result from
        // another driver version is dropped only when both versions are known.
        var tests = resultados.Where(r => r.MonitorId == monitor.Id && r.Outcome != T018.Medicao
            && r.Connection == connNow
            && (adapter?.DriverVersion is null || r.Driver is null || r.Driver == adapter.DriverVersion)).ToList();
        // Any connection or resolution qualifies here. The mismatch cause further down checks the
        // resolution itself.
        var measured = resultados.FirstOrDefault(r => r.MonitorId == monitor.Id && r.Outcome == T018.Medicao && r.MeasuredHz > 0);
        var zKey = "O Windows usa agora";

        var inWindows = new T008(
            zKey,
            $"{width} × {height} a {monitor.Hz:0.##} Hz",
            T007.Windows,
            T037.Confirmado);

        var listedEv = new T008("O Windows oferece nesta resolução", $"até {listed} Hz", T007.Windows, T037.Confirmado);
        var driverEv = new T008("Placa de vídeo", adapterName + (adapter?.DriverVersion is { } aV ? " · driver " + aV : ""), T007.Driver, T037.Confirmado);
        var connEv = new T008("Conexão", T005.M0005(monitor.Connection), T007.Windows, T037.Confirmado);
        T008? measEv = measured is null
            ? null
            : new T008("Medido na placa de vídeo", $"{measured.MeasuredHz:0.00} Hz em {measured.At:dd/MM HH:mm}", T007.Medicao, T037.Confirmado);

        // Fora de adaptador USB, o teto vem do painel, da conexão e do driver
        if (monitor.Connection != T036.UsbDisplayLink && adapter is not { IsIndirect: true })
        {
            if (monitor.Connection == T036.Interna)
            {
                report.Verdict = T006.Monitor;
                report.Headline = $"Tela do notebook em {current} Hz: o painel interno define o teto.";
                report.Ceilings.Add(new T012("Painel do notebook", listed, "o que o Windows oferece", T037.Confirmado, true));
                report.Causes.Add(new T009(
                    T006.Monitor,
                    "Painel interno",
                    "A tela do notebook é ligada direto na placa. O DisplayOS não força frequência nela, para não arriscar a única tela que sempre funciona.",
                    90,
                    new List<T008> { connEv, listedEv }));

                if (listed > current)
                {
                    report.BestFix = new T011(
                        $"Subir para {listed} Hz",
                        $"O Windows já oferece {listed} Hz nesta tela.",
                        T010.Otimizar);
                }

                // Returns before the ranking step. Only one cause exists in this path.
                return report;
            }

            // Capacidade de banda da conexão: o menu declara o clock do cabo. O teto
            // que importa é o menor entre o declarado e o que o sinal atual consegue
            // (no HDMI 1.4, o teto de banda dá mais Hz na resolução pequena).
            var linkInfo = T059.M0102(monitor, adapter, true);
            var link = linkInfo.Link;
            var linkMaxHz = linkInfo.LinkMaxHz;
            // Derived from the safe clock when the link reports one, otherwise it is the link
            // estimate. It is read only by the HDMI 1.4 doubt branch.
            var linkHz = link is not null && link.SafeClockHz > 0
                ? ObfLa.T053.M0097(width, height, link.SafeClockHz, ObfLa.T053.M0093)
                : linkMaxHz;

            // Faixa que o monitor aceita, ou o modo pronto mais rápido nesta resolução
            if (ready > 0)
            {
                // ready > 0 only when the EDID is valid, because both of its sources are 0
                // otherwise.
                report.Ceilings.Add(new T012(
                    "Monitor",
                    ready,
                    sameRes <= edidMax ? $"faixa do EDID: {edi!.MinVHz}–{edidMax} Hz" : $"modo pronto de {sameRes} Hz no EDID",
                    T037.Confirmado,
                    false));
            }

            // Only true when a link estimate exists and the OS offers more than it.
            var above = linkMaxHz > 0 && listed > linkMaxHz;
            var usbc = above && monitor.Connection switch { T036.Hdmi or T036.Dvi => true, _ => false };
            // Needs a confirmed test at exactly listed Hz and the current resolution, and only for
            // HDMI or DVI.
            var overdriven = usbc && tests.Any(r => r.Outcome == T018.Confirmado && r.Width == width && r.Height == height && r.Hz == listed);
            if (above)
            {
                // From here on linkMaxHz is never below what the OS already offers. The connection
                // ceiling, the wanted ceiling and the link-limit cause all see the raised value.
                linkMaxHz = listed;
            }

            var labelConn = T005.M0005(monitor.Connection);
            var clockNote = overdriven
                ? " · com o sinal apertado do Modo extremo"
                : above ? " · a porta já passa disso (mais rápida que o estimado)" : "";
            if (linkMaxHz > 0)
            {
                report.Ceilings.Add(new T012(
                    "Conexão",
                    linkMaxHz,
                    $"{labelConn}: {link!.MaxClockHz / 1e6:0} MHz" + clockNote,
                    link.Certeza,
                    false));
            }

            // Teto do driver: nunca é menor que o que ele já oferece agora
            report.Ceilings.Add(new T012(
                "Driver (Windows)",
                listed,
                "maior frequência oferecida nesta resolução",
                T037.Confirmado,
                false));

            report.Ceilings.Add(new T012("Em uso", current, "modo ativo agora", T037.Confirmado, false));

            // The in-use row and zero entries are ignored. With nothing left, current is the
            // lowest ceiling.
            var lowestCeiling = report.Ceilings.Where(c => c.Label != "Em uso" && c.Hz > 0).Select(c => c.Hz).DefaultIfEmpty(current).Min();
            // Order sets the tie-break: on equal Hz the connection is named before the monitor,
            // and the driver before nothing. The driver label always matches, so First never
            // throws. Example: connection 144, monitor 144, driver 120 gives a lowest of 120, and
            // the driver is the limiter. With all three at 144, the connection is.
            var limiter = new[] { "Conexão", "Monitor", "Driver (Windows)" }
                .First(label => report.Ceilings.Any(c => c.Label == label && c.Hz == lowestCeiling) || label == "Driver (Windows)");
            // Exactly one label is flagged limiting. The list is sorted by ascending Hz, with the
            // in-use row first on equal Hz.
            report.Ceilings = report.Ceilings.Select(c => c with { Limiting = c.Label == limiter }).OrderBy(c => c.Hz).ThenBy(c => c.Label == "Em uso" ? 0 : 1).ToList();

            // Keeps only the newest result per Hz at this resolution, so a later success replaces
            // an older refusal or revert for that Hz.
            var cresultados = tests.Where(r => r.Width == width && r.Height == height).GroupBy(r => r.Hz).Select(g => g.OrderByDescending(r => r.At).First()).ToList();
            var recusados = cresultados.Where(r => r.Outcome == T018.RecusadoPeloDriver).Select(r => r.Hz).OrderByDescending(hz => hz).ToList();
            var revertidos = cresultados.Where(r => r.Outcome == T018.Revertido).Select(r => r.Hz).OrderByDescending(hz => hz).ToList();

            // Causa: o modo em uso é mais lento que o que o Windows já oferece
            if (listed > current)
            {
                report.Causes.Add(new T009(
                    T006.ModoDeVideo,
                    $"Escolhido {current} Hz, mas o Windows já oferece {listed} Hz",
                    "O modo de vídeo em uso não é o mais rápido disponível. Isso acontece depois de trocar de cabo, de porta ou de driver: o Windows volta para um modo conhecido.",
                    95,
                    new List<T008> { inWindows, listedEv }));

                report.OtherFixes.Add(new T011($"Usar {listed} Hz", $"Só escolher {width} × {height} a {listed} Hz. Não precisa destravar nada.", T010.Otimizar));
            }

            // Causa: o EDID declara mais do que o driver oferece
            var wantedCeiling = Math.Min(ready > 0 ? ready : int.MaxValue, linkMaxHz > 0 ? linkMaxHz : int.MaxValue);
            // int.MaxValue means neither the EDID nor the link gives a ceiling, so there is
            // nothing to compare with. Example: ready 165 and link 144 give a wanted ceiling of
            // 144.
            if (wantedCeiling != int.MaxValue && wantedCeiling > listed)
            {
                // The hidden-mode cause needs an exact EDID mode at this resolution that is above
                // listed and within the link ceiling, if one is known. Otherwise the range-only
                // cause is used.
                if (sameRes > listed && sameRes <= (linkMaxHz > 0 ? linkMaxHz : int.MaxValue))
                {
                    report.Causes.Add(new T009(
                        T006.Driver,
                        $"O monitor traz um modo de {sameRes} Hz que o driver escondeu",
                        "O EDID do monitor já tem esse modo pronto, cabe na conexão, e mesmo assim o driver de vídeo não oferece. É comum na Intel e em notebooks: o driver aplica limites próprios. Dá para contornar entregando ao driver um EDID com o modo (Destravar Hz).",
                        85,
                        new List<T008>
                            {
                                new("Modo pronto no EDID", $"{width} × {height} a {sameRes} Hz", T007.Edid, T037.Confirmado),
                                listedEv,
                                driverEv,
                            }));
                }
                else
                {
                    report.Causes.Add(new T009(
                        T006.ModoDeVideo,
                        $"Falta o modo de {wantedCeiling} Hz na lista do monitor",
                        $"O monitor aceita uma faixa até {ready} Hz, mas só traz prontos os modos mais lentos. O driver só oferece o que está na lista. Criando o modo (Destravar Hz), ele passa a aparecer.",
                        75,
                        new List<T008>
                        {
                            new("Faixa que o monitor aceita", ready > 0 ? $"até {ready} Hz" : "não informada", T007.Edid, ready > 0 ? T037.Confirmado : T037.Desconhecido),
                            listedEv,
                            new($"Banda para {wantedCeiling} Hz", $"{ObfLa.T053.M0093(width, height, wantedCeiling).PixelClockHz / 1e6:0} MHz de {(link?.MaxClockHz ?? 0) / 1e6:0} MHz", T007.Calculo, link?.Certeza ?? T037.Desconhecido),
                        }));
                }

                // Refused and reverted tests are reported only when a higher ceiling is wanted at
                // all.
                if (recusados.Count > 0)
                {
                    report.Causes.Add(new T009(
                        T006.Driver,
                        "O driver recusou modos testados aqui",
                        "Nos testes deste computador, o modo foi instalado e o driver não ofereceu a frequência. O driver filtra por limites internos (banda que ele acha que a porta tem, ou faixa do monitor).",
                        70,
                        recusados.Select(hz => new T008("Recusado pelo driver", $"{width} × {height} a {hz} Hz", T007.Teste, T037.Confirmado)).ToList()));
                }

                if (revertidos.Count > 0)
                {
                    report.Causes.Add(new T009(
                        T006.Monitor,
                        "A tela não aguentou frequências testadas",
                        "O modo ligou, mas não foi confirmado (tela preta, piscando ou imagem ruim). O monitor ou o cabo não seguram essa frequência na prática.",
                        65,
                        revertidos.Select(hz => new T008("Revertido no teste", $"{width} × {height} a {hz} Hz", T007.Teste, T037.Confirmado)).ToList()));
                }
            }

            // A conexão parece o limite do que está aberto
            var monitorBlocks = ready == 0 || ready > linkMaxHz;
            // A 2 Hz slack lets a listed rate just under the link estimate count as at the limit.
            // Example: link 144 with listed 142 qualifies. The EDID must declare nothing or more
            // than the link.
            if (linkMaxHz > 0 && listed >= linkMaxHz - 2 && monitorBlocks)
            {
                var ceiling = new List<T008> { connEv };
                ceiling.Add(new T008(
                    "Banda em uso",
                    clockMHz > 0 ? $"{clockMHz:0} MHz de {link!.MaxClockHz / 1e6:0} MHz" : $"teto de {link!.MaxClockHz / 1e6:0} MHz",
                    T007.Windows,
                    clockMHz > 0 ? T037.Confirmado : link.Certeza));

                if (ready > 0)
                {
                    ceiling.Add(new T008("O monitor aceitaria", $"até {ready} Hz", T007.Edid, T037.Confirmado));
                }

                report.Causes.Add(new T009(
                    T006.Conexao,
                    $"A conexão chegou no limite: {listed} Hz em {width} × {height}",
                    monitor.Connection == T036.Hdmi
                        ? "O HDMI tem um teto de banda (1.4: 340 MHz; 2.0: 600 MHz). Nesta resolução, mais Hz não cabem no cabo. Para ir além: resolução menor do mesmo formato, ou uma saída DisplayPort/USB-C com vídeo."
                        : "Mais Hz nesta resolução não cabem na banda desta conexão.",
                    90,
                    ceiling));
            }
            else if (monitor.Connection == T036.Hdmi && (link is null || link.Certeza != T037.Confirmado) && linkHz < wantedCeiling && linkHz >= listed - 2)
            {
                // 340 MHz (HDMI 1.4) só aparece porque foi adotado, não medido na porta.
                // Se a frequência que o monitor pede também cai nesse teto, a dúvida
                // pode ser sobre a tela, não sobre a porta.
                report.Causes.Add(new T009(
                    T006.Conexao,
                    "A porta ou o cabo pode ser HDMI 1.4",
                    $"O sinal atual cabe no HDMI 1.4 (até 340 MHz), então não dá para saber se a porta é 2.0. Se for 1.4, ou se o cabo for antigo, o teto fica em {linkHz} Hz nesta resolução. Um cabo HDMI 2.0 certificado (Premium High Speed) tira a dúvida.",
                    55,
                    new List<T008> { connEv, new("Sinal atual", $"{clockMHz:0} MHz", T007.Windows, T037.Confirmado) }));
            }

            if (edidDeOutroPrograma)
            {
                report.Causes.Add(new T009(
                    T006.Driver,
                    "Existe um EDID no registro gravado por outro programa",
                    "Um EDID personalizado (por exemplo, do CRU) está no registro do Windows. Ele tem prioridade e pode estar tirando ou limitando modos.",
                    50,
                    new List<T008> { new("EDID no registro", "presente, não criado pelo DisplayOS", T007.Windows, T037.Confirmado) }));
            }

            // The 730-day threshold (about two years) is repeated for the update suggestion
            // further down; both must stay equal.
            if (adapter?.DriverDate is { } driverDate && now - driverDate > TimeSpan.FromDays(730))
            {
                report.Causes.Add(new T009(
                    T006.Driver,
                    "Driver de vídeo antigo",
                    $"O driver é de {driverDate:MM/yyyy}. Drivers mais novos costumam corrigir limites de banda e de faixa, principalmente na Intel.",
                    30,
                    new List<T008>
                    {
                        new("Data do driver", driverDate.ToString("dd/MM/yyyy"), T007.Driver, T037.Confirmado),
                        driverEv,
                    }));
            }

            // Triggers only above 1.5 Hz of difference and only for a measurement at the current
            // resolution. It compares against what Windows reported at measurement time, or else
            // the current rate. When this holds, measured is non-null, and so is measEv.
            if (measured is { MeasuredHz: { } medido } && Math.Abs(medido - (measured.WindowsHz ?? monitor.Hz)) > 1.5 && measured.Width == width && measured.Height == height)
            {
                report.Causes.Add(new T009(
                    T006.Driver,
                    "A frequência medida não bate com a do Windows",
                    $"Na medição, o Windows dizia {measured.WindowsHz ?? monitor.Hz:0.##} Hz, mas a placa de vídeo entregou {medido:0.00} Hz. Pode ser economia de energia, modo de compatibilidade ou um driver aplicando outro modo.",
                    60,
                    new List<T008> { inWindows, measEv! }));
            }

            // Resolução menor do mesmo formato, onde cabem mais Hz
            var scale = T059.M0103(monitor, adapter).FirstOrDefault();
            // Listed within 1 Hz of the EDID maximum counts as already at the monitor ceiling.
            // Example: ready 144 with listed 143.
            var ceilingTest = ready > 0 && listed >= ready - 1;

            // Só os Hz são diferentes: a resolução atual também pode ser a opção.
            var keepCur = T059.M0102(monitor, adapter, false);
            // Index 0 is read only when the result says a candidate is possible; otherwise there
            // is no gain and the value is 0.
            var curMaxHz = keepCur.Possible ? keepCur.Candidates[0].Hz : 0;

            // Com modos já recusados ou revertidos, o destravamento fica abaixo deles
            var extreme = recusados.Count > 0 || revertidos.Count > 0
                ? HzExtremo(curMaxHz, recusados.Concat(revertidos).ToList(), listed)
                : curMaxHz;

            // Resolução nativa maior: subir os Hz nesta resolução é errar o problema
            var nativo = edi?.Native;

            // The verdict branches run in priority order. Below native wins over the mode, unlock,
            // connection and monitor-ceiling verdicts, and the generic "at maximum" comes last.
            if (nativo is not null && BelowNative(width, height, nativo.Width, nativo.Height))
            {
                // True when the OS lists any mode at the native resolution.
                var Historico = monitor.M0069(nativo.Width, nativo.Height).Any();
                report.Verdict = T006.Conexao;
                report.Headline = $"A tela está em {width} × {height}, mas o monitor é de {nativo.Width} × {nativo.Height}. Primeiro a resolução, depois os Hz.";
                // Chance 96 puts this first after the final sort, above every other cause in this
                // path.
                report.Causes.Insert(0, new T009(
                    T006.Conexao,
                    "Resolução abaixo da do monitor",
                    Historico
                        ? "O Windows já oferece a resolução do monitor, mas escolheu uma menor. A imagem fica esticada e sem nitidez. Subir Hz nesta resolução não resolve."
                        : "O Windows não oferece a resolução do monitor nesta conexão. Quando dois monitores estão no mesmo aparelho USB-C, eles dividem uma única saída de vídeo: o segundo fica com o que sobra e cai para uma resolução pequena. Subir Hz aqui piora, porque gasta ainda mais da banda dividida.",
                    96,
                    new List<T008> { inWindows, new("O monitor é de", $"{nativo.Width} × {nativo.Height}", T007.Edid, T037.Confirmado), connEv }));
                report.BestFix = Historico
                    ? new T011($"Usar {nativo.Width} × {nativo.Height}", "Abra o Assistente de Conexão e toque em Arrumar tudo: ele põe cada tela na resolução dela.", T010.TrocarConexao)
                    : new T011(
                    $"Forçar {nativo.Width} × {nativo.Height}",
                    "Em Destravar Hz, o DisplayOS cria a resolução do monitor numa frequência que caiba nesta saída (de 75 até 30 Hz) e para na primeira que a tela aceitar. Se apagar, volta sozinha.",
                    T010.Destravar,
                    nativo.Width,
                    nativo.Height,
                    null);

                if (!Historico)
                {
                    report.OtherFixes.Add(new T011(
                        "Dar uma saída própria a este monitor",
                        "Num aparelho com duas saídas HDMI, ligue o ultrawide na saída mais forte (4K) e o monitor menor na outra. Ou ligue este monitor numa saída só dele. Não destrave Hz nesta resolução.",
                        T010.TrocarConexao));
                }
            }
            else if (listed > current)
            {
                report.Verdict = T006.ModoDeVideo;
                report.Headline = $"Preso em {current} Hz porque o modo escolhido não é o mais rápido: o Windows já oferece {listed} Hz.";
                report.BestFix = new T011(
                    $"Usar {width} × {height} a {listed} Hz",
                    "É só aplicar o modo que já existe (volta sozinho se a tela apagar).",
                    T010.Otimizar);
            }
            else if (extreme > listed)
            {
                // Taken in insertion order, before the final sort by chance. With no driver or
                // mode cause, the mode-list headline is used.
                var driverCeiling = report.Causes.FirstOrDefault(c => c.Category is T006.Driver or T006.ModoDeVideo);
                report.Verdict = driverCeiling?.Category ?? T006.ModoDeVideo;
                report.Headline = driverCeiling?.Category == T006.Driver
                    ? $"Preso em {current} Hz porque o driver de vídeo não oferece mais, mesmo com cabo e monitor aguentando {Math.Min(curMaxHz, wantedCeiling)} Hz."
                    : $"Preso em {current} Hz porque o modo mais rápido não está na lista do monitor. Cabo e monitor aguentam {Math.Min(curMaxHz, wantedCeiling)} Hz.";
                report.BestFix = new T011(
                    $"Destravar {extreme} Hz em {width} × {height}",
                    "O DisplayOS cria o modo, liga a tela nele e pergunta se ficou bom. Sem resposta, volta sozinho.",
                    T010.Destravar,
                    width,
                    height,
                    extreme);
            }
            else if (linkMaxHz > 0 && listed >= linkMaxHz - 2 && !ceilingTest)
            {
                report.Verdict = T006.Conexao;
                report.Headline = $"Preso em {current} Hz porque a conexão {T005.M0005(monitor.Connection)} chegou no limite nesta resolução.";
                // With no candidate the default tuple has a null list, which the next check
                // handles.
                var scaleHz = scale.Item3;
                if (scaleHz != null && scaleHz.Count > 0)
                {
                    report.BestFix = new T011(
                        $"{scaleHz[0]} Hz em {scale.Item1} × {scale.Item2}",
                        "Mesma proporção de tela, resolução menor: cabe mais Hz no mesmo cabo. Bom para jogo e vídeo; a resolução cheia continua salva.",
                        T010.DestravarResolucao,
                        scale.Item1,
                        scale.Item2,
                        HzPreferido(scaleHz));
                }

                report.OtherFixes.Add(new T011(
                    "Usar uma saída DisplayPort ou USB-C com vídeo",
                    "Tem bem mais banda que o HDMI: dá para ter resolução cheia e mais Hz, se o monitor e o computador tiverem essa entrada.",
                    T010.TrocarConexao));
            }
            else if (ceilingTest)
            {
                report.Verdict = T006.Monitor;
                report.Headline = $"{current} Hz é o máximo que o monitor declara para {width} × {height}.";
                report.Causes.Insert(0, new T009(
                    T006.Monitor,
                    "O monitor declara este máximo",
                    "O EDID do monitor não passa disso. Dá para tentar além no modo avançado do Destravar Hz, por sua conta: muitos monitores não aceitam.",
                    85,
                    new List<T008> { new("O monitor declara", $"até {ready} Hz", T007.Edid, T037.Confirmado), listedEv }));
            }
            else
            {
                report.Verdict = T006.NoMaximo;
                report.Headline = $"{current} Hz está no máximo do que esta tela consegue nesta conexão.";
            }

            // Sempre que não tem causa, explica o que o teste mostrou
            if (report.Verdict is not T006.ModoDeVideo && listed <= current && report.Causes.Count == 0)
            {
                // Added only when no other cause was found and the current rate already matches
                // what the OS offers.
                report.Causes.Add(new T009(
                    T006.NoMaximo,
                    "Tudo no teto",
                    "O modo em uso já é o mais rápido possível com este monitor, cabo e driver.",
                    80,
                    new List<T008> { inWindows, listedEv, connEv }));
            }

            if (measured is null)
            {
                report.OtherFixes.Add(new T011(
                    "Medir a frequência real",
                    "Confere, quadro a quadro, se a placa de vídeo entrega mesmo o que o Windows diz.",
                    T010.Medir));
            }

            if (adapter?.DriverDate is { } apointer && now - apointer > TimeSpan.FromDays(730))
            {
                report.OtherFixes.Add(new T011(
                    "Atualizar o driver de vídeo",
                    "Pelo site do fabricante da placa (" + adapterName + ").",
                    T010.AtualizarDriver));
            }

            // OrderByDescending is stable, so causes with equal chance keep their insertion order,
            // and Insert(0) only matters among equal chances.
            report.Causes = report.Causes.OrderByDescending(c => c.Chance).ToList();
            return report;
        }

        // Adaptador USB (DisplayLink e parecidos): o chip dele define o teto.
        report.Verdict = T006.Adaptador;
        report.Headline = $"Preso em {current} Hz pelo adaptador USB: o chip dele monta a imagem e define o teto.";
        // The adapter ceiling is the current rate itself and is the one flagged limiting.
        report.Ceilings.Add(new T012("Adaptador USB", current, "o chip comprime a imagem pela USB", T037.Confirmado, true));
        if (ready > 0)
        {
            report.Ceilings.Add(new T012("Monitor", ready, "o que o EDID declara", T037.Confirmado, false));
        }

        report.Causes.Add(new T009(
            T006.Adaptador,
            "O adaptador USB limita a frequência",
            "Neste tipo de adaptador (DisplayLink e parecidos) não há sinal direto da placa de vídeo: o chip do adaptador recebe a imagem comprimida pela USB e a redesenha. O teto vem do chip e não muda por programa nenhum.",
            95,
            new List<T008> { connEv, driverEv, inWindows, listedEv }));

        if (ready > current)
        {
            report.Causes.Add(new T009(
                T006.Adaptador,
                $"O monitor aguentaria {ready} Hz numa saída direta",
                $"O EDID deste monitor declara até {ready} Hz. Ligado direto no computador (HDMI, DisplayPort ou USB-C com vídeo), ele pode usar isso.",
                80,
                new List<T008> { new("O monitor declara", $"até {ready} Hz", T007.Edid, T037.Confirmado) }));
        }

        report.BestFix = new T011(
            "Ligar este monitor numa saída direta",
            "Use a saída HDMI, DisplayPort ou USB-C com vídeo do computador para este monitor, e deixe no adaptador USB a tela que menos precisa de Hz.",
            T010.TrocarConexao);

        var anyd = adapter is { IsSiliconMotion: true };
        // The product is taken in long so large resolutions cannot overflow int. The threshold is
        // 3,686,400 pixels, and 3840 × 2160 is 8,294,400.
        if (anyd && width * (long)height > 2560L * 1440L)
        {
            report.Headline = $"A imagem fica borrada porque o adaptador Silicon Motion encolhe {width} × {height} antes de mandar ao monitor.";
            report.Causes.Insert(0, new T009(
                T006.Adaptador,
                $"O adaptador não manda {width} × {height} de verdade",
                "O Windows mostra a resolução cheia, mas adaptadores com chip Silicon Motion mandam no máximo 2560 × 1440 a 60 Hz na saída 4K e 1920 × 1080 na saída 2K. O chip encolhe a imagem e o monitor estica de volta: o texto fica borrado e a cor lavada. Confira no menu do monitor (Informação): a resolução recebida aparece lá.",
                97,
                new List<T008>
                {
                    inWindows,
                    new("Chip do adaptador", "Silicon Motion", T007.Driver, T037.Confirmado),
                    new("Máximo real do chip", "2560 × 1440 a 60 Hz (saída 4K) · 1920 × 1080 (saída 2K)", T007.Calculo, T037.Inferido),
                }));

            report.BestFix = new T011(
                "Trocar por adaptador DisplayLink ou ligar direto",
                $"Um adaptador com chip DisplayLink DL-6950 manda {width} × {height} de verdade a 60 Hz. Melhor ainda: ligar este monitor numa saída de vídeo direta do computador.",
                T010.TrocarConexao);

            report.OtherFixes.Add(new T011(
                "Usar uma resolução que o adaptador manda inteira",
                "1920 × 1080 (fica nítido, com faixas pretas ou esticado, conforme o menu do monitor).",
                T010.Nenhuma));
        }

        report.Causes = report.Causes.OrderByDescending(c => c.Chance).ToList();
        return report;
    }

    /// <summary>Escolhe a frequência de destravamento: fica abaixo da menor já recusada
    /// ou revertida no teste.</summary>
    private static int HzExtremo(int curMaxHz, List<int> refused, int listed)
    {
        // 0 means no gain over what the OS already lists.
        if (curMaxHz <= listed)
        {
            return 0;
        }

        // With nothing refused, the minimum becomes int.MaxValue, so any curMaxHz above listed is
        // returned as is.
        var minRefused = refused.DefaultIfEmpty(int.MaxValue).Min();
        if (curMaxHz < minRefused)
        {
            return curMaxHz;
        }

        // Falls back to fixed steps strictly above listed and strictly below the lowest refused
        // Hz. Example: curMaxHz 165, listed 120, refused 160 gives 155. With no step in range it
        // returns 0, and the unlock verdict is then skipped.
        return new[] { 75, 85, 90, 100, 110, 120, 144, 155, 160, 165, 170, 175, 180, 200, 240 }.Where(hz => hz > listed && hz < minRefused).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Prefers 165, then 144, else the first entry. The caller only passes a non-empty list.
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
