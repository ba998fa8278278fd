/*
 * Builds a plain-text diagnostic report in Portuguese. It starts with a header naming the computer
 * and Windows version, then lists the video adapters, then writes one numbered block per monitor,
 * and ends with general notes. Each monitor block joins the monitor's own fields and EDID with the
 * port limit and certainty from VideoPortDiagnostics, the grouped mode list and best mode from
 * ModeCatalog, and the unlock plan from ConnectionLimits. CertaintyLabel turns a Certainty into
 * the bracketed tag that is printed beside the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DisplayOS.Core.Unlock;
using DisplayOS.Core.Plataforma;
using OblaLin;

namespace DisplayOS.Core
{
    public static class DiagnosticReport
    {
        /// <summary>
        /// Laudo de diagnóstico em texto, com as placas de vídeo e cada monitor ativo.
        /// </summary>
        public static string Build(IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<AdapterInfo> adapters, string computerName, string windowsVersion)
        {
            var text = new StringBuilder();
            text.AppendLine("DISPLAYOS · RELATÓRIO DE DIAGNÓSTICO");
            text.AppendLine($"Gerado em {System.DateTime.Now:dd/MM/yyyy HH:mm}");
            text.AppendLine($"Computador: {computerName}");
            text.AppendLine($"Windows: {windowsVersion}");
            text.AppendLine();
            text.AppendLine("PLACAS DE VÍDEO E ADAPTADORES");
            foreach (var gpu in adapters)
                text.AppendLine($"  • {gpu.Name}{(gpu.IsDisplayLink ? "  [adaptador USB DisplayLink]" : gpu.IsSiliconMotion ? "  [adaptador USB Silicon Motion]" : "")}");
            if (adapters.Count == 0) text.AppendLine("  (nenhuma encontrada)");

            text.AppendLine();
            text.AppendLine($"MONITORES ATIVOS: {monitors.Count}");
            var index = 0;
            foreach (var monitor in monitors)
            {
                // The counter is incremented before printing, so monitors are numbered from 1.
                index++;
                text.AppendLine();
                text.AppendLine($"[{index}] {monitor.Name}{(monitor.Primary ? "  (principal)" : "")}");
                text.AppendLine($"    Conexão: {VideoPortDiagnostics.Describe(monitor.Connection)}  [Confirmado pelo Windows]");
                if (!string.IsNullOrEmpty(monitor.AdapterName))
                    text.AppendLine($"    Saída por: {monitor.AdapterName}");
                text.AppendLine($"    Agora: {monitor.Width} × {monitor.Height} a {monitor.Hz:0.##} Hz · rotação {monitor.Rotation}° · posição ({monitor.X}, {monitor.Y})");
                // PixelRate is in Hz and is shown in MHz with one decimal; for example, 148500000
                // prints as 148.5 MHz. The line is skipped when the rate is zero.
                if (monitor.PixelRate != 0) text.AppendLine($"    Taxa de pixels do sinal: {monitor.PixelRate / 1e6:0.0} MHz");
                text.AppendLine($"    Maior frequência aceita nesta resolução: {monitor.MaxHzAtCurrentResolution} Hz  [Confirmado pelo Windows]");

                var (limit, certainty) = VideoPortDiagnostics.PortLimit(monitor);
                text.AppendLine($"    Limite da conexão: {limit}  [{CertaintyLabel(certainty)}]");

                var edid = monitor.Edid;
                // A null EDID and an EDID with Valid false both fall through to the unreadable
                // line tagged Desconhecido.
                if (edid != null && edid.Valid)
                {
                    // The diagonal gets an inch sign only when it is positive; otherwise a
                    // not-reported text appears in its place.
                    text.AppendLine($"    EDID: {edid.Manufacturer} {edid.Name} · código {edid.ProductCode:X4} · {(edid.DiagonalInches > 0 ? edid.DiagonalInches + "\"" : "tamanho não informado")} · fabricado em {edid.Year}");
                    if (edid.Native != null) text.AppendLine($"    Modo nativo anunciado: {edid.Native} ({edid.NativePixelClockMHz:0.0} MHz)");
                    if (edid.MaxVHz > 0) text.AppendLine($"    Faixa declarada pelo monitor: {edid.MinVHz}–{edid.MaxVHz} Hz, até {edid.MaxPixelClockMHz} MHz");
                    // Sorted by refresh rate, highest first, and capped at six. ClockMHz is the
                    // pixel clock in MHz. With no detailed modes, the line still prints with nothing
                    // after the colon.
                    var detailed = edid.DetailedModes
                        .OrderByDescending(x => x.M.Hz)
                        .Take(6)
                        .Select(x => $"{x.M} ({x.ClockMHz:0} MHz)");
                    text.AppendLine($"    Modos detalhados no EDID: {string.Join("; ", detailed)}");
                }
                else text.AppendLine("    EDID: não foi possível ler  [Desconhecido]");

                // Only the first six groups are shown, and each group prints at most eight of its
                // rates.
                var modes = ModeCatalog.GroupModes(monitor.Modes).Take(6);
                text.AppendLine("    Modos aceitos pelo Windows (maiores):");
                foreach (var x in modes) text.AppendLine($"      {x.w} × {x.h}: {string.Join(", ", x.rates.Take(8))} Hz");

                // The adapter is matched by exact name equality; when no adapter matches,
                // FirstOrDefault passes null to Plan.
                var plan = ConnectionLimits.Plan(monitor, adapters.FirstOrDefault(g => g.Name == monitor.AdapterName), false);
                string line;
                // This relies on a possible plan having at least one candidate, because the first
                // candidate's rate is printed as the top figure. It is followed by every candidate
                // and by the methods joined with arrows.
                if (!plan.Possible)
                    line = "    DESTRAVAR: não. " + plan.Reason;
                else
                    line = $"    DESTRAVAR: dá para testar até {plan.Candidates[0].Hz} Hz ({string.Join(", ", plan.Candidates.Select(c => $"{c.Hz} Hz {c.Timing.PixelClockMHz:0} MHz"))}); métodos: {string.Join(" → ", plan.Methods.Select(ConnectionLimits.MethodLabel))}";
                text.AppendLine(line);
                // The output ids are printed only when at least one of them is nonzero, and the
                // adapter LUID is printed in hex.
                if (monitor.TargetId != 0 || monitor.AdapterLuid != 0)
                    text.AppendLine($"    Saída do Windows: alvo {monitor.TargetId}, placa {monitor.AdapterLuid:X}");

                var best = ModeCatalog.BestMode(monitor);
                // A recommendation appears only when the best mode changes the resolution or beats
                // the rounded current rate. For example, at 59.94 Hz the current rate rounds to
                // 60, so a best mode of 60 Hz at the same size is not suggested, but 75 Hz is.
                if (best != null && (best.Width != monitor.Width || best.Height != monitor.Height || best.Hz > Math.Round(monitor.Hz)))
                    text.AppendLine($"    RECOMENDAÇÃO: dá para usar {best} nesta saída (hoje está em {monitor.Width} × {monitor.Height} a {monitor.Hz:0} Hz).");
            }

            text.AppendLine();
            text.AppendLine("OBSERVAÇÕES");
            text.AppendLine("  • A frequência mostrada é a que o Windows informa para o modo ativo. A medida física na tela exige equipamento externo.");
            text.AppendLine("  • O Windows não informa qual porta física (qual USB-C, qual HDMI) cada monitor usa; o tipo de conexão é o que ele expõe.");
            // The USB-adapter note is added when any adapter reports IsIndirect.
            if (adapters.Any(g => g.IsIndirect))
                text.AppendLine("  • Há adaptador de vídeo USB: as telas ligadas nele ficam limitadas pelo chip do adaptador (normalmente 60 Hz).");

            return text.ToString();
        }

        /// <summary>
        /// Every value other than Confirmado and Inferido, including values outside the enum, maps
        /// to Desconhecido.
        /// </summary>
        public static string CertaintyLabel(Certainty certainty)
        {
            string label;
            switch (certainty)
            {
                case Certainty.Confirmado:
                    label = "Confirmado";
                    break;
                case Certainty.Inferido:
                    label = "Inferido";
                    break;
                default:
                    label = "Desconhecido";
                    break;
            }
            return label;
        }
    }
}
