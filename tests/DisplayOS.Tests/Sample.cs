using System.Text;
using DisplayOS.Core;
using DisplayOS.Core.Monitors;

namespace DisplayOS.Tests;

/// <summary>Monitors and EDIDs built the way Windows and the monitor report them.</summary>
internal static class Sample
{
    /// <summary>CEA 1920 × 1080 at 60 Hz: 148.5 MHz over 2200 × 1125.</summary>
    public static readonly DisplayTiming Hd60 = new(1920, 88, 44, 148, 1080, 4, 5, 36, 148_500_000, true, true, "CEA");

    /// <summary>A one-block EDID 1.4 from "SAM", product 0x0D30, 53 × 30 cm, made in 2022.</summary>
    public static byte[] Edid(DisplayTiming native, int minHz, int maxHz, int maxClockMHz, string name = "TESTE24")
    {
        var e = new byte[128];
        new byte[] { 0, 255, 255, 255, 255, 255, 255, 0 }.CopyTo(e, 0);
        var mfg = (19 << 10) | (1 << 5) | 13;
        e[8] = (byte)(mfg >> 8); e[9] = (byte)mfg;
        e[10] = 0x30; e[11] = 0x0D;
        e[17] = 32; e[18] = 1; e[19] = 4;
        e[21] = 53; e[22] = 30;
        EdidEditor.BuildDescriptor(native, 530, 300).CopyTo(e, 54);
        e[75] = 0xFD; e[77] = (byte)minHz; e[78] = (byte)maxHz; e[79] = 30; e[80] = 160; e[81] = (byte)(maxClockMHz / 10);
        e[93] = 0xFC; Encoding.ASCII.GetBytes((name + "\n").PadRight(13, ' ')).CopyTo(e, 95);
        EdidEditor.FixChecksum(e, 0);
        return e;
    }

    public static MonitorInfo Monitor(string id, ConnectionType connection, int w, int h, double hz,
        (int w, int h, int hz)[] modes, byte[]? edid = null, ulong pixelRate = 0, string adapter = "")
        => new()
        {
            Id = id, GdiName = @"\\.\" + id, Name = id, Connection = connection,
            Width = w, Height = h, Hz = hz, WindowsHz = (int)Math.Round(hz), PixelRate = pixelRate,
            AdapterName = adapter, Primary = true,
            Modes = modes.Select(m => new DisplayMode(m.w, m.h, m.hz, 32)).ToList(),
            Edid = edid == null ? null : EdidParser.Parse(edid)
        };

    /// <summary>The HDMI monitor of the sample machine: 1080p at 60 Hz, its EDID allowing 75.</summary>
    public static MonitorInfo Hdmi75() => Monitor("HDMI1", ConnectionType.Hdmi, 1920, 1080, 60,
        new[] { (1920, 1080, 60), (1920, 1080, 50), (1280, 720, 60) }, Edid(Hd60, 48, 75, 170), 148_500_000);

    /// <summary>A DisplayPort monitor at 1080p 144 Hz whose EDID allows 165.</summary>
    public static MonitorInfo Dp165() => Monitor("DP1", ConnectionType.DisplayPort, 1920, 1080, 144,
        new[] { (1920, 1080, 144), (1920, 1080, 120), (1920, 1080, 60) }, Edid(Hd60, 48, 165, 400), 325_000_000);
}
