/*
 * Paints a sidebar entry itself: a highlight background, an icon supplied as a delegate, and its
 * label. The active state is fixed at construction, while hover flips on mouse enter and leave and
 * forces a repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DisplayOS.App;

internal sealed class SidebarButton : Control
{
    /// <summary>
    /// Takes the same signature as the ModernSidebarIcons methods and is called with an 18-pixel
    /// square and a state color.
    /// </summary>
    private readonly Action<Graphics, Rectangle, Color> _icon;
    private readonly bool _active;
    private bool _hover;

    public SidebarButton(string text, Action<Graphics, Rectangle, Color> icon, bool active)
    {
        Text = text;
        _icon = icon;
        _active = active;
        Height = 38;
        Cursor = Cursors.Hand;
        Font = active ? Theme.Bold : Theme.Body;
        // With user painting, double buffering and repainting on resize, OnPaint draws the whole
        // control without flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Side;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (_active || _hover)
        {
            using var background = new SolidBrush(_active ? Color.FromArgb(22, 54, 226, 160) : Theme.Card);
            // The highlight is inset 12 pixels on each side; the active fill has an alpha of 22
            // out of 255.
            g.FillRectangle(background, 12, 2, Width - 24, Height - 4);
        }
        if (_active)
        {
            using var accent = new SolidBrush(Theme.Accent);
            g.FillRectangle(accent, 0, 6, 3, Height - 12);
        }
        var iconColor = _active ? Theme.Accent : (_hover ? Theme.Text : Theme.Muted);
        // With Height 38 the icon's top is at y 10; the text starts at x 56, past the icon's right
        // edge at x 44.
        _icon(g, new Rectangle(26, (Height - 18) / 2, 18, 18), iconColor);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(56, 0, Width - 60, Height), _active ? Theme.Text : iconColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }
}
