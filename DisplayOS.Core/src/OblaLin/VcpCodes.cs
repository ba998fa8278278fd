namespace OblaLin;

/// <summary>Os códigos VCP (MCCS) que o DisplayOS lê e muda pelo DDC/CI, e os nomes deles.</summary>
public static class VcpCodes
{
    public const byte Brightness = 0x10;
    public const byte Contrast = 0x12;
    public const byte Preset = 0x14;
    public const byte Input = 0x60;
    public const byte Volume = 0x62;

    /// <summary>Só estes podem ser gravados.</summary>
    public static readonly byte[] Writable = { Brightness, Contrast, Preset, Input, Volume };

    /// <summary>Entradas comuns, para monitor que não lista as suas: VGA, DVI, DisplayPort 1 e 2, HDMI 1 e 2, USB-C.</summary>
    public static readonly int[] CommonInputs = { 0x01, 0x03, 0x0F, 0x10, 0x11, 0x12, 0x1B };

    /// <summary>
    /// Brightness, contrast and volume take 0 up to the monitor's maximum (100 when it reports
    /// none). Preset and input take only a value the monitor lists, compared by the low byte; with
    /// no list, an input must be one of the common ones.
    /// </summary>
    public static bool AcceptsValue(byte code, int value, int max, IReadOnlyCollection<int>? listed)
    {
        if (Array.IndexOf(Writable, code) < 0 || value < 0) return false;
        if (code is Brightness or Contrast or Volume) return value <= (max > 0 ? max : 100);
        if (value > 0xFF) return false;
        var options = listed ?? (code == Input ? CommonInputs : Array.Empty<int>());
        return options.Any(o => (o & 0xFF) == value);
    }

    /// <summary>Porcentagem (0 a 100) levada à escala do monitor: 50% de 80 dá 40.</summary>
    public static int ValueForPercent(int percent, int max)
        => (int)Math.Round(Math.Clamp(percent, 0, 100) * (max > 0 ? max : 100) / 100.0);

    public static string InputName(int code) => (code & 0xFF) switch
    {
        0x01 => "VGA 1",
        0x02 => "VGA 2",
        0x03 => "DVI 1",
        0x04 => "DVI 2",
        0x0F => "DisplayPort 1",
        0x10 => "DisplayPort 2",
        0x11 => "HDMI 1",
        0x12 => "HDMI 2",
        0x1B => "USB-C",
        var c => $"Entrada {c:X2}"
    };

    public static string PresetName(int code) => (code & 0xFF) switch
    {
        0x01 => "sRGB",
        0x02 => "Nativo",
        0x03 => "4000 K",
        0x04 => "5000 K",
        0x05 => "6500 K",
        0x06 => "7500 K",
        0x07 => "8200 K",
        0x08 => "9300 K",
        0x09 => "10000 K",
        0x0A => "11500 K",
        0x0B => "Usuário 1",
        0x0C => "Usuário 2",
        0x0D => "Usuário 3",
        var c => $"Predefinição {c:X2}"
    };
}
