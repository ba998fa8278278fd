using System.Drawing;

namespace DisplayOS.App;

/// <summary>As cores e fontes escuras do DisplayOS, as mesmas da página e das telas de escolha.</summary>
internal static class Theme
{
    public static readonly Color Side = Color.FromArgb(8, 10, 12);
    public static readonly Color Card = Color.FromArgb(22, 27, 34);
    public static readonly Color Line = Color.FromArgb(44, 52, 62);
    public static readonly Color Text = Color.FromArgb(238, 241, 244);
    public static readonly Color Muted = Color.FromArgb(140, 150, 162);
    public static readonly Color Accent = Color.FromArgb(54, 226, 160);
    public static readonly Font Body = new("Segoe UI", 10f);
    public static readonly Font Bold = new("Segoe UI Semibold", 10f);
}
