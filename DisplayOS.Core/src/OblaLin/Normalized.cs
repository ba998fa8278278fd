/*
 * Converts a rectangle into fractions of a primary box and back again.
 */
namespace OblaLin;

using System;

public static class Normalized
{
    public static RelRect Of(Box t, Box primary)
    {
        // Dimensions are floored at 1 so nothing divides by zero. For example, Left 960 on a
        // 1920-wide primary at 0 gives L 0.5.
        double w = Math.Max(1, primary.Width), h = Math.Max(1, primary.Height);
        return new RelRect
        {
            L = Clamp((t.Left - primary.Left) / w),
            T = Clamp((t.Top - primary.Top) / h),
            R = Clamp((t.Right - primary.Left) / w),
            B = Clamp((t.Bottom - primary.Top) / h)
        };
    }

    public static Box From(RelRect r, Box primary)
    {
        int l = primary.Left + (int)Math.Round(r.L * primary.Width);
        int t = primary.Top + (int)Math.Round(r.T * primary.Height);
        int rr = primary.Left + (int)Math.Round(r.R * primary.Width);
        int b = primary.Top + (int)Math.Round(r.B * primary.Height);
        // Enforces a minimum of 200 by 120, but capped at the primary's edge, so a box near that
        // edge can still end up smaller.
        if (rr - l < 200)
        {
            rr = Math.Min(primary.Right, l + 200);
        }

        if (b - t < 120)
        {
            b = Math.Min(primary.Bottom, t + 120);
        }

        return new Box(l, t, rr, b);
    }

    private static double Clamp(double v) => Math.Max(-0.05, Math.Min(1.05, v));
}
