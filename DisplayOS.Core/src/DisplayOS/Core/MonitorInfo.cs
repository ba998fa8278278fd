using DisplayOS.Core.Monitors;

namespace DisplayOS.Core;

/// <summary>Uma tela ativa como o Windows informa.</summary>
public sealed class MonitorInfo
{
    /// <summary>Caminho do dispositivo; sem ele, o nome do GDI.</summary>
    public string Id { get; set; } = "";
    public string GdiName { get; set; } = "";
    public string Name { get; set; } = "";
    public uint OutputTechnology { get; set; }
    public ConnectionType Connection { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>Como o Windows informa: trocados quando a tela está girada.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public double Hz { get; set; }
    public int WindowsHz { get; set; }
    /// <summary>Em Hz; 0 quando não se sabe.</summary>
    public ulong PixelRate { get; set; }
    public bool Primary { get; set; }
    public int Rotation { get; set; }
    public uint TargetId { get; set; }
    public long AdapterLuid { get; set; }
    public string AdapterName { get; set; } = "";
    /// <summary>Sempre deitados (paisagem).</summary>
    public List<DisplayMode> Modes { get; set; } = new();
    public EdidInfo? Edid { get; set; }

    public bool Vertical => Rotation is 90 or 270;

    public int MaxHzAtCurrentResolution
    {
        get
        {
            // Modes are stored landscape, so a rotated screen is looked up with its sides swapped.
            var listed = ListedModes(Vertical ? Height : Width, Vertical ? Width : Height);
            return listed.Count > 0 ? listed.Max() : (int)Math.Round(Hz);
        }
    }

    /// <summary>As frequências que o Windows lista exatamente em w × h.</summary>
    public List<int> ListedModes(int w, int h)
        => Modes.Where(m => m.Width == w && m.Height == h).Select(m => m.Hz).Distinct().ToList();
}

/// <summary>Placa de vídeo ou adaptador de vídeo USB.</summary>
public sealed class AdapterInfo
{
    public string Name { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string? DriverVersion { get; set; }
    public DateTime? DriverDate { get; set; }

    // USB vendor ids: 17E9 is DisplayLink, 090C is Silicon Motion.
    public bool IsDisplayLink => Has("DisplayLink", "VID_17E9");
    public bool IsSiliconMotion => Has("Silicon Motion", "VID_090C");
    public bool IsIndirect => IsDisplayLink || IsSiliconMotion;

    private bool Has(string name, string vendor)
        => (Name ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)
           || (DeviceId ?? "").Contains(vendor, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Um modo de vídeo; iguais valem um só num HashSet.</summary>
public sealed record DisplayMode(int Width, int Height, int Hz, int Bpp)
{
    public override string ToString() => $"{Width} × {Height} a {Hz} Hz";
}

/// <summary>Onde uma tela fica e em que modo: o que se grava e se aplica.</summary>
public sealed class MonitorPlacement
{
    public string MonitorId { get; set; } = "";
    public string Name { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Hz { get; set; }
    public int Rotation { get; set; }
    public bool Primary { get; set; }
}
