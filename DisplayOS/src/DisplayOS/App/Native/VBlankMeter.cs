/*
 * Measures a display's real refresh rate in hardware. It opens the display's adapter from its GDI
 * name and blocks on D3DKMT vertical-blank waits, using the adapter handle and source id the open
 * call returns. Loop calls a callback once per vblank until cancelled. Measure timestamps vblanks
 * with a Stopwatch and turns the intervals into frequency, jitter and a late-frame count. Once the
 * open succeeds, both close the adapter in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DisplayOS.App.Native;

/// <summary>
/// Frames da GPU do monitor — intervalo exato do PRÓPRIO refresh do painel.
/// Mede a frequência real do monitor e quanto ela varia (jitter), direto no
/// hardware, sem depender de janela nem de variação do conteúdo.
/// </summary>
internal static class VBlankMeter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct OPEN_FROM_GDI
    {
        /// <summary>
        /// Fixed 32-character inline buffer. The other fields are read back after the open call.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public uint hAdapter;
        public Win32.LUID AdapterLuid;
        public uint VidPnSourceId;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WAIT_VBLANK
    {
        /// <summary>
        /// hDevice stays zero; only the adapter and source id are filled.
        /// </summary>
        public uint hAdapter, hDevice, VidPnSourceId;
    }

    internal struct CLOSE_ADAPTER { public uint hAdapter; }

    [DllImport("gdi32.dll")] private static extern int D3DKMTOpenAdapterFromGdiDisplayName(ref OPEN_FROM_GDI p);
    [DllImport("gdi32.dll")] private static extern int D3DKMTWaitForVerticalBlankEvent(ref WAIT_VBLANK p);
    [DllImport("gdi32.dll")] private static extern int D3DKMTCloseAdapter(ref CLOSE_ADAPTER p);

    /// <summary>Bloqueia contando quadros até cancelar. Uma chamada por quadro.</summary>
    public static string? Loop(string gdiName, Action tick, CancellationToken ct)
    {
        var req = new OPEN_FROM_GDI { DeviceName = gdiName };
        int r = D3DKMTOpenAdapterFromGdiDisplayName(ref req);
        // Returns before the try because no adapter was opened, so there is nothing to close.
        if (r != 0) return $"O Windows não deixou acompanhar esta tela (código 0x{r:X8}).";
        try
        {
            var wait = new WAIT_VBLANK { hAdapter = req.hAdapter, VidPnSourceId = req.VidPnSourceId };
            while (!ct.IsCancellationRequested)
            {
                // A failed wait ends the loop with a message; the finally block still closes the
                // adapter.
                if (D3DKMTWaitForVerticalBlankEvent(ref wait) != 0) return "A tela mudou de modo.";
                tick();
            }
            // Null means cancellation ended the loop normally.
            return null;
        }
        finally
        {
            var c = new CLOSE_ADAPTER { hAdapter = req.hAdapter };
            D3DKMTCloseAdapter(ref c);
        }
    }

    /// <summary>Mede a frequência real do monitor.</summary>
    public static VBlankResult Measure(string gdiName, int frames = 300, CancellationToken ct = default)
    {
        var req = new OPEN_FROM_GDI { DeviceName = gdiName };
        int r = D3DKMTOpenAdapterFromGdiDisplayName(ref req);
        if (r != 0) return new VBlankResult(0, 0, 0, 0, $"O Windows não deixou medir esta tela (código 0x{r:X8}).");

        try
        {
            var wait = new WAIT_VBLANK { hAdapter = req.hAdapter, VidPnSourceId = req.VidPnSourceId };
            var stamps = new List<long>(frames + 1);
            var sw = Stopwatch.StartNew();
            // aquece antes de contar
            for (int i = 0; i < 10; i++) D3DKMTWaitForVerticalBlankEvent(ref wait);
            // Takes frames+1 stamps to get frames intervals. With the default of 300, that is 301
            // stamps and 300 intervals.
            for (int i = 0; i <= frames; i++)
            {
                if (ct.IsCancellationRequested) break;
                if (D3DKMTWaitForVerticalBlankEvent(ref wait) != 0)
                    return new VBlankResult(0, 0, 0, 0, "A espera pelo quadro falhou (a tela desligou ou mudou de modo).");
                stamps.Add(sw.ElapsedTicks);
                // The 10 s cap can cut a run short. At 24 Hz, 301 frames would take about 12.5 s.
                if (sw.Elapsed.TotalSeconds > 10) break; // nunca pendura na tela
            }
            // Too few stamps after cancellation or the time cap gives an error result.
            if (stamps.Count < 20) return new VBlankResult(0, 0, 0, 0, "Poucas amostras para medir.");

            var ms = new List<double>();
            for (int i = 1; i < stamps.Count; i++)
                ms.Add((stamps[i] - stamps[i - 1]) * 1000.0 / Stopwatch.Frequency);

            // descarta quadros atrasados do SO (spikes) para a freqüência central
            var sorted = ms.OrderBy(x => x).ToList();
            // With an even count, this takes the upper of the two middle values.
            double median = sorted[sorted.Count / 2];
            // Keeps intervals strictly between 0.5× and 1.5× the median. For a median of 16.67 ms,
            // that is 8.33 to 25 ms.
            var core = ms.Where(x => x < median * 1.5 && x > median * 0.5).ToList();

            double mean = core.Average();
            // Population standard deviation of the kept intervals, in ms.
            double jitter = Math.Sqrt(core.Average(x => (x - mean) * (x - mean)));
            // Only long intervals count as late; short ones are dropped but not counted.
            int late = ms.Count(x => x >= median * 1.5); // quadros que o SO atrasou
            // A mean of 6.944 ms gives 144 Hz. Samples counts all intervals, including dropped
            // ones.
            return new VBlankResult(1000.0 / mean, jitter, ms.Count, late, null);
        }
        finally
        {
            var c = new CLOSE_ADAPTER { hAdapter = req.hAdapter };
            D3DKMTCloseAdapter(ref c);
        }
    }
}

internal sealed record VBlankResult(double Hz, double JitterMs, int Samples, int Missed, string? Error)
{
    /// <summary>
    /// Error results carry zero samples, so Ok is false for them.
    /// </summary>
    public bool Ok => Error is null && Samples > 0;
}
