/*
 * Draws small outline icons with GDI+ into a rectangle the caller supplies, placing every point as
 * an offset or a fraction of that rectangle's width and height so one shape fits any size. Stroked
 * icons all get their pen from CreatePen, which rounds caps and joins; DrawPlay fills a triangle
 * with a brush instead. Each method creates and disposes its own pen or brush, so callers pass
 * only the Graphics, bounds and color. Smoothing is not set here: SidebarButton turns on
 * anti-aliasing before it invokes an icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DisplayOS.App;

internal static class ModernSidebarIcons
{
    /// <summary>
    /// Returns a new pen on each call; the caller owns it and must dispose it, which every Draw
    /// method does with a using declaration.
    /// </summary>
    private static Pen CreatePen(Color color, float width = 1.6f)
    {
        return new(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
    }

    public static void DrawLayouts(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The two rectangles overlap diagonally: for 18x18 bounds at the origin, the first spans
        // (1,2) to (10.9,10.1) and the second spans (8.1,8.1) to (17.64,17.1).
        graphics.DrawRectangle(pen, bounds.X + 1, bounds.Y + 2, bounds.Width * .55f, bounds.Height * .45f);
        graphics.DrawRectangle(pen, bounds.X + bounds.Width * .45f, bounds.Y + bounds.Height * .45f, bounds.Width * .53f, bounds.Height * .50f);
    }

    public static void DrawDisplay(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The screen takes the top 62% of the height; the stem starts at its bottom edge (Y + 2 +
        // 0.62H) and the base spans 28% to 72% of the width.
        graphics.DrawRectangle(pen, bounds.X + 1, bounds.Y + 2, bounds.Width - 2, bounds.Height * .62f);
        graphics.DrawLine(pen, bounds.X + bounds.Width / 2f, bounds.Y + 2 + bounds.Height * .62f, bounds.X + bounds.Width / 2f, bounds.Bottom - 2);
        graphics.DrawLine(pen, bounds.X + bounds.Width * .28f, bounds.Bottom - 1.5f, bounds.X + bounds.Width * .72f, bounds.Bottom - 1.5f);
    }

    public static void DrawActivity(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        var midY = bounds.Y + bounds.Height / 2f;
        // A flat line at mid height runs to 30% of the width, spikes to the top edge at 42%, drops
        // to the bottom at 58%, and returns to mid height at 70% before running flat to the right
        // edge.
        graphics.DrawLines(pen, new PointF[]
        {
            new(bounds.X, midY),
            new(bounds.X + bounds.Width * .30f, midY),
            new(bounds.X + bounds.Width * .42f, bounds.Y + 1),
            new(bounds.X + bounds.Width * .58f, bounds.Bottom - 1),
            new(bounds.X + bounds.Width * .70f, midY),
            new(bounds.Right, midY)
        });
    }

    public static void DrawSettings(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        var centerX = bounds.X + bounds.Width / 2f;
        var centerY = bounds.Y + bounds.Height / 2f;
        // The inner circle is a fixed 6 pixels across and does not scale, while the outer ring has
        // a radius of 38% of the bounds.
        graphics.DrawEllipse(pen, centerX - 3, centerY - 3, 6, 6);
        graphics.DrawEllipse(pen, centerX - bounds.Width * .38f, centerY - bounds.Height * .38f, bounds.Width * .76f, bounds.Height * .76f);
        // Eight spokes at PI/4 steps (45°) run from the ring's 38% radius out to 50%, the edge of
        // bounds; for width 18 that is 6.84 to 9 pixels from the center horizontally.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * System.Math.PI / 4;
            graphics.DrawLine(pen, centerX + (float)System.Math.Cos(angle) * bounds.Width * .38f, centerY + (float)System.Math.Sin(angle) * bounds.Height * .38f,
                centerX + (float)System.Math.Cos(angle) * bounds.Width * .50f, centerY + (float)System.Math.Sin(angle) * bounds.Height * .50f);
        }
    }

    public static void DrawPlay(Graphics graphics, Rectangle bounds, Color color)
    {
        using var brush = new SolidBrush(color);
        // The right-pointing triangle is inset 3 pixels on the left and 2 pixels elsewhere.
        graphics.FillPolygon(brush, new PointF[]
        {
            new(bounds.X + 3, bounds.Y + 2),
            new(bounds.Right - 2, bounds.Y + bounds.Height / 2f),
            new(bounds.X + 3, bounds.Bottom - 2)
        });
    }

    public static void DrawAdd(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color, 1.8f);
        graphics.DrawLine(pen, bounds.X + bounds.Width / 2f, bounds.Y + 2, bounds.X + bounds.Width / 2f, bounds.Bottom - 2);
        graphics.DrawLine(pen, bounds.X + 2, bounds.Y + bounds.Height / 2f, bounds.Right - 2, bounds.Y + bounds.Height / 2f);
    }

    public static void DrawRefresh(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // Angles are degrees measured clockwise from the positive x-axis, since y grows downward;
        // starting at 30° and sweeping 290° leaves a 70° gap on the right side, between 320° and
        // 30°.
        graphics.DrawArc(pen, bounds.X + 2, bounds.Y + 2, bounds.Width - 4, bounds.Height - 4, 30, 290);
        // The arrowhead drops from the top-right corner to 40% of the height, then runs left to
        // 60% of the width.
        graphics.DrawLines(pen, new PointF[]
        {
            new(bounds.Right - 2, bounds.Y + 2),
            new(bounds.Right - 2, bounds.Y + bounds.Height * .4f),
            new(bounds.Right - bounds.Width * .40f, bounds.Y + bounds.Height * .4f)
        });
    }

    public static void DrawPower(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The outline closes by repeating the first point at the end.
        graphics.DrawLines(pen, new PointF[]
        {
            new(bounds.X + bounds.Width * .6f, bounds.Y + 1),
            new(bounds.X + bounds.Width * .25f, bounds.Y + bounds.Height * .55f),
            new(bounds.X + bounds.Width * .55f, bounds.Y + bounds.Height * .55f),
            new(bounds.X + bounds.Width * .4f, bounds.Bottom - 1),
            new(bounds.X + bounds.Width * .78f, bounds.Y + bounds.Height * .42f),
            new(bounds.X + bounds.Width * .48f, bounds.Y + bounds.Height * .42f),
            new(bounds.X + bounds.Width * .6f, bounds.Y + 1)
        });
    }

    public static void DrawGauge(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The ellipse is 1.3 times the height tall and only its upper half is drawn, so its
        // center, Y + 3 + 0.65H, is the needle pivot computed below.
        graphics.DrawArc(pen, bounds.X + 1, bounds.Y + 3, bounds.Width - 2, bounds.Height * 1.3f, 180, 180);
        var centerX = bounds.X + bounds.Width / 2f;
        var centerY = bounds.Y + 3 + bounds.Height * .65f;
        graphics.DrawLine(pen, centerX, centerY, bounds.X + bounds.Width * .78f, bounds.Y + bounds.Height * .32f);
        graphics.DrawLine(pen, bounds.X + 2, bounds.Bottom - 2, bounds.Right - 2, bounds.Bottom - 2);
    }

    public static void DrawWand(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The diagonal shaft runs from the bottom-left corner to (62%, 38%); the next two lines
        // cross at (72%, 16%), and the last is a short tick on the right edge.
        graphics.DrawLine(pen, bounds.X + 2, bounds.Bottom - 2, bounds.X + bounds.Width * .62f, bounds.Y + bounds.Height * .38f);
        graphics.DrawLine(pen, bounds.X + bounds.Width * .72f, bounds.Y + 1, bounds.X + bounds.Width * .72f, bounds.Y + bounds.Height * .30f);
        graphics.DrawLine(pen, bounds.X + bounds.Width * .58f, bounds.Y + bounds.Height * .16f, bounds.X + bounds.Width * .86f, bounds.Y + bounds.Height * .16f);
        graphics.DrawLine(pen, bounds.Right - 2, bounds.Y + bounds.Height * .45f, bounds.Right - 2, bounds.Y + bounds.Height * .6f);
    }

    public static void DrawKey(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The ring fills the left 40% of the width and is centered vertically; the shaft runs from
        // its right edge to the right side, and two teeth hang down from the shaft.
        graphics.DrawEllipse(pen, bounds.X + 1, bounds.Y + bounds.Height * .3f, bounds.Width * .4f, bounds.Height * .4f);
        graphics.DrawLine(pen, bounds.X + 1 + bounds.Width * .4f, bounds.Y + bounds.Height / 2f, bounds.Right - 1, bounds.Y + bounds.Height / 2f);
        graphics.DrawLine(pen, bounds.Right - 3, bounds.Y + bounds.Height / 2f, bounds.Right - 3, bounds.Y + bounds.Height * .72f);
        graphics.DrawLine(pen, bounds.Right - bounds.Width * .25f, bounds.Y + bounds.Height / 2f, bounds.Right - bounds.Width * .25f, bounds.Y + bounds.Height * .66f);
    }

    public static void DrawHistory(Graphics graphics, Rectangle bounds, Color color)
    {
        using var pen = CreatePen(color);
        // The arc is shifted 3 pixels right but narrowed only 4, so it reaches Right - 1; it
        // sweeps 250° from 200°, ending at 90° (straight down).
        graphics.DrawArc(pen, bounds.X + 3, bounds.Y + 3, bounds.Width - 4, bounds.Height - 6, 200, 250);
        graphics.DrawLines(pen, new PointF[] { new(bounds.X + 1, bounds.Y + 3), new(bounds.X + 3, bounds.Y + bounds.Height * .5f), new(bounds.X + bounds.Width * .38f, bounds.Y + bounds.Height * .42f) });
    }
}
