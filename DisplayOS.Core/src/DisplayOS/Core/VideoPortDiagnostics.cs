/*
 * Maps the output-technology code that Windows reports onto ConnectionType and gives each type a
 * Portuguese label. It estimates how much a port can carry from the pixel clock of the current
 * signal. It also approximates a CVT-style pixel clock, which MaxCvtRefresh evaluates once per
 * integer refresh rate to find the highest rate that fits under a clock ceiling. All members are
 * static and keep no state.
 */
using System.Runtime.InteropServices;
using DisplayOS.Core;

namespace DisplayOS.Core;

/// <summary>Diagnóstico da porta de vídeo e do limite real do padrão.</summary>
public static class VideoPortDiagnostics
{
    // Os valores do VideoOutputTechnology informados pelo Windows.
    public const uint OT_HD15 = 0;
    public const uint OT_DVI = 4;
    public const uint OT_HDMI = 5;
    public const uint OT_LVDS = 6;
    public const uint OT_DP_EXTERNAL = 10;
    public const uint OT_DP_EMBEDDED = 11;
    public const uint OT_UDI_EMBEDDED = 13;
    public const uint OT_MIRACAST = 15;
    public const uint OT_INDIRECT_WIRED = 16;   // adaptador USB / DisplayLink
    public const uint OT_INDIRECT_VIRTUAL = 17;
    public const uint OT_DP_USB_TUNNEL = 18;    // DisplayPort sobre USB-C / USB4 / Thunderbolt
    public const uint OT_INTERNAL = 0x8000_0000;
    public const uint OT_OTHER = 0xFFFF_FFFF;

    /// <summary>
    /// Any code not listed here, such as 1 or 12, falls through to Desconhecida.
    /// </summary>
    public static ConnectionType FromOutputTechnology(uint code) => code switch
    {
        OT_HDMI => ConnectionType.Hdmi,
        OT_DP_EXTERNAL => ConnectionType.DisplayPort,
        OT_DP_USB_TUNNEL => ConnectionType.DisplayPortUsbC,
        OT_DVI => ConnectionType.Dvi,
        OT_HD15 => ConnectionType.Vga,
        OT_LVDS or OT_DP_EMBEDDED or OT_UDI_EMBEDDED or OT_INTERNAL => ConnectionType.Interna,
        OT_INDIRECT_WIRED => ConnectionType.UsbDisplayLink,
        OT_MIRACAST => ConnectionType.SemFio,
        OT_INDIRECT_VIRTUAL => ConnectionType.Virtual,
        OT_OTHER => ConnectionType.Outra,
        _ => ConnectionType.Desconhecida
    };

    /// <summary>
    /// Desconhecida and any other value get the generic label.
    /// </summary>
    public static string Describe(ConnectionType connection) => connection switch
    {
        ConnectionType.Hdmi => "HDMI",
        ConnectionType.DisplayPort => "DisplayPort",
        ConnectionType.DisplayPortUsbC => "DisplayPort pelo USB-C / Thunderbolt",
        ConnectionType.Dvi => "DVI",
        ConnectionType.Vga => "VGA",
        ConnectionType.Interna => "Tela do notebook",
        ConnectionType.UsbDisplayLink => "Adaptador USB (DisplayLink ou similar)",
        ConnectionType.SemFio => "Sem fio (Miracast)",
        ConnectionType.Virtual => "Tela virtual",
        ConnectionType.Outra => "Outra",
        _ => "Desconhecida"
    };

    /// <summary>
    /// Quanto a porta aguenta, deduzido do clock de pixel do sinal atual.
    /// HDMI 1.4 não passa de 340 MHz de clock.
    /// HDMI 2.0 chega a 600 MHz.
    /// </summary>
    public static (string Text, Certainty Certainty) PortLimit(MonitorInfo display)
    {
        // Divides PixelRate by one million, so 594,000,000 becomes 594. That is above 340, so the
        // first arm answers Confirmado. The arms are tested in order, which means a rate of zero
        // or less on HDMI reaches the Desconhecido arm.
        var mhz = display.PixelRate / 1_000_000.0;
        return display.Connection switch
        {
            ConnectionType.Hdmi when mhz > 340 => ($"A porta HDMI está passando {mhz:0} MHz de pixels agora. HDMI 1.4 não passa de 340 MHz, então esta porta é no mínimo HDMI 2.0 (teto de 600 MHz).", Certainty.Confirmado),
            ConnectionType.Hdmi when mhz > 0 => ($"Sinal atual de {mhz:0} MHz. Não dá para saber a versão do HDMI só com isso: o teto é 340 MHz no HDMI 1.4 e 600 MHz no HDMI 2.0.", Certainty.Inferido),
            ConnectionType.Hdmi => ("O teto depende da versão da porta HDMI (1.4 até 340 MHz, 2.0 até 600 MHz).", Certainty.Desconhecido),
            ConnectionType.DisplayPort or ConnectionType.DisplayPortUsbC => ("DisplayPort tem bastante banda. O limite costuma ser o próprio monitor ou o cabo.", Certainty.Inferido),
            ConnectionType.UsbDisplayLink => ("Adaptador USB: quem monta a imagem é o chip dele, comprimindo pela USB. O teto vem do chip (normalmente 60 Hz) e não muda por software.", Certainty.Confirmado),
            ConnectionType.SemFio => ("Tela sem fio: depende do Wi-Fi e do receptor. Normalmente até 1920×1080 a 30–60 Hz.", Certainty.Inferido),
            ConnectionType.Interna => ("Tela do próprio notebook.", Certainty.Confirmado),
            _ => ("O Windows não informou detalhes desta conexão.", Certainty.Desconhecido)
        };
    }

    /// <summary>Clock de pixel gerado pela fórmula do CVT para um modo.</summary>
    public static double CvtPixelClock(int width, int height, double hz)
    {
        // Uses a fixed horizontal blanking of 80 pixels. Each line's time is estimated as the
        // frame time split over height + 1 lines.
        var horizontal = width + 80;
        var lineSeconds = 1.0 / hz / (height + 1);
        // Uses enough blanking lines to cover 460 microseconds, with a minimum of 22. For
        // 1920×1080 at 60 Hz, a line lasts about 15.42 µs, giving 30 lines. The total is 2000 ×
        // 1110 × 60, which is 133.2 MHz.
        var vblank = Math.Ceiling(0.00046 / lineSeconds);
        vblank = Math.Max(vblank, 22);
        var vertical = height + vblank;
        return horizontal * vertical * hz / 1_000_000.0;
    }

    /// <summary>Maior taxa que a fórmula CVT produz dentro do limite da porta.</summary>
    public static int MaxCvtRefresh(int width, int height, double maxClockMhz)
    {
        // Tries every integer rate from 24 to 500 and keeps the last one that fits. It returns 0
        // when even 24 Hz exceeds the ceiling.
        var best = 0;
        for (var hz = 24; hz <= 500; hz++)
        {
            if (CvtPixelClock(width, height, hz) <= maxClockMhz) best = hz;
        }
        return best;
    }
}
