/*
 * Computes display timings for a given width, height and refresh rate, using CVT reduced-blanking
 * rules or tighter custom blanking. Each builder returns a DisplayTiming whose pixel clock is
 * rounded to a fixed step. LowestLockedRefresh sweeps whole rates through any of these builders to
 * find the limit a clock ceiling allows. The records and RefreshUnlockAnalysis hold the outcome of
 * a refresh-increase study: the link clock ceiling, the candidate modes and the methods.
 */
using System;
using System.Collections.Generic;
using DisplayOS.Core;
using DisplayOS.Core.Unlock;

namespace DisplayOS.Core.Unlock;

/// <summary>Fórmulas de timing (CVT-RB, CVT-RB2 e intervalos reduzidos).</summary>
public static class TimingFormulas
{
    /// <summary>
    /// Minimum vertical blanking time, 460 µs, that both CVT builders reserve when sizing the
    /// vertical blank.
    /// </summary>
    private const double MinVBlankSeconds = 460e-6;
    /// <summary>
    /// Equals 65535 × 10 kHz, the largest clock a 16-bit field counted in 10 kHz units can hold.
    /// </summary>
    public const long MaxDtdPixelClockHz = 655_350_000L;

    public static DisplayTiming CvtRb2(int width, int height, double hz)
    {
        if (width <= 0 || height <= 0 || hz <= 0) throw new ArgumentOutOfRangeException(nameof(hz));
        const int hFront = 8, hSync = 32, hBack = 40;
        const int vSync = 8, vBackMin = 6;
        // Time per active line once the blank is reserved. At 1920x1080 and 60 Hz: (16.667 ms −
        // 0.46 ms) / 1080 ≈ 15.006 µs, so v = ceil(30.65) = 31 and vFront = 31 − 8 − 6 = 17.
        double linePeriod = (1.0 / hz - MinVBlankSeconds) / height;
        int v = (int)Math.Ceiling(MinVBlankSeconds / linePeriod);
        v = Math.Max(v, 15);
        int vFront = v - vSync - vBackMin;
        int vBack = vBackMin;
        // The front porch is capped at 63 lines, and any excess moves into the back porch, so the
        // total blank stays the same.
        if (vFront > 63) { vBack += vFront - 63; vFront = 63; }
        int htotal = width + hFront + hSync + hBack;
        int vtotal = height + v;
        // Rounds the clock up to a multiple of 10 kHz. The tiny subtraction keeps an exact
        // multiple such as 133,320,000 from being pushed up a step by floating-point error.
        long pixelClock = (long)(Math.Ceiling((hz * htotal * vtotal) / 10000.0 - 0.000000001) * 10_000);
        return new DisplayTiming(width, hFront, hSync, hBack, height, vFront, vSync, vBack, pixelClock, true, false, "CVT-RB2");
    }

    public static DisplayTiming CvtRb(int width, int height, double hz)
    {
        if (width <= 0 || height <= 0 || hz <= 0) throw new ArgumentOutOfRangeException(nameof(hz));
        const int hFront = 48, hSync = 32, hBack = 80, vFront = 3;
        int aspectCode = AspectCode(width, height);
        double linePeriod = (1.0 / hz - MinVBlankSeconds) / height;
        // Uses floor + 1 lines instead of a ceiling. The lower bound counts the aspect code as the
        // sync width.
        int v = (int)Math.Floor(MinVBlankSeconds / linePeriod) + 1;
        v = Math.Max(v, vFront + aspectCode + 6);
        int vBack = v - vFront - aspectCode;
        int htotal = width + hFront + hSync + hBack;
        int vtotal = height + v;
        // Rounds the clock down to a multiple of 250 kHz.
        long pixelClock = (long)(Math.Floor(hz * htotal * vtotal / 250_000.0) * 250_000);
        return new DisplayTiming(width, hFront, hSync, hBack, height, vFront, aspectCode, vBack, pixelClock, true, false, "CVT-RB");
    }

    public static DisplayTiming ReducedBlankingV1(int width, int height, double hz, bool minimal)
    {
        if (width <= 0 || height <= 0 || hz <= 0) throw new ArgumentOutOfRangeException(nameof(hz));
        const int hFront = 8, hSync = 32, vFront = 3, vSync = 5;
        int hBack = minimal ? 8 : 24;
        int vBack;
        if (minimal)
        {
            vBack = 12;
        }
        else
        {
            // The non-minimal variant reserves 300 µs of blank with at least 20 lines in total,
            // then subtracts the front porch and sync to get the back porch.
            double linePeriod = (1.0 / hz - 0.0003) / height;
            vBack = Math.Max(20, (int)Math.Ceiling(0.0003 / linePeriod)) - vFront - vSync;
        }
        int htotal = width + hFront + hSync + hBack;
        int vtotal = height + vFront + vSync + vBack;
        long pixelClock = (long)(Math.Ceiling((hz * htotal * vtotal) / 10000.0 - 0.000000001) * 10_000);
        return new DisplayTiming(width, hFront, hSync, hBack, height, vFront, vSync, vBack, pixelClock,
            true, false, minimal ? "Intervalo mínimo" : "Intervalo apertado");
    }

    public static int AspectCode(int width, int height)
    {
        // Checks for a ratio match within 1% by cross-multiplying, which avoids division. For
        // 1920x1080 against 16:9 the difference is 0, giving 5.
        bool Same(int num, int den) => Math.Abs(width * den - height * num) * 100 < width * den;
        if (Same(4, 3)) return 4;
        if (Same(16, 9)) return 5;
        if (Same(16, 10)) return 6;
        if (Same(5, 4)) return 7;
        if (Same(15, 9)) return 7;
        return 10;
    }

    public static int LowestLockedRefresh(int width, int height, long maxClockHz, Func<int, int, double, DisplayTiming> build, int maxHz = 500)
    {
        int best = 0;
        for (int hz = 24; hz <= maxHz; hz++)
        {
            var timing = build(width, height, hz);
            // Stops at the first rate whose clock exceeds the limit and returns the rate before
            // it, or 0 if 24 Hz already exceeds it.
            if (timing.PixelClockHz > maxClockHz) break;
            best = hz;
        }
        return best;
    }
}

/// <summary>Teto de clock do link de vídeo.</summary>
public sealed record LinkCeiling(
    long MaxClockHz,
    long SafeClockHz,
    string Text,
    Certainty Certeza);

/// <summary>Modo candidato ao aumento de frequência.</summary>
public sealed record UnlockCandidate(
    int Hz,
    DisplayTiming Timing,
    string Note,
    bool AboveConfirmedLink,
    bool AboveMonitorRange);

/// <summary>Resultado detalhado do estudo sobre aumento de frequência.</summary>
public sealed class RefreshUnlockAnalysis
{
    public bool Possible { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int CurrentMaxHz { get; set; }
    public int MonitorMaxHz { get; set; }
    public int LinkMaxHz { get; set; }
    public LinkCeiling? Link { get; set; }
    public string Reason { get; set; } = "";
    public List<UnlockCandidate> Candidates { get; set; } = new();
    public List<UnlockMethod> Methods { get; set; } = new();
}
