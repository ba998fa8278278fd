using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using DisplayOS.Core;
using OblaLin;

namespace DisplayOS.App.Native;

/// <summary>
/// DDC/CI: controle de ajustes de TELA de verdade (brilho/contraste no
/// hardware do monitor). Independente da cor do Windows (gamas): aqui o
/// monitor faz o cálculo, não a placa de vídeo.
///
/// Pela dxva2.dll, que fala DDC/CI com o monitor.
/// Precisa ligar o DDC/CI no menu do próprio monitor.
/// </summary>
internal static class Ddc
{
    public sealed record Reading(bool Ok, string? Error, DdcCaps Caps, Dictionary<byte, Value> Values);
    // Acha o HMONITOR da tela pelo nome que o Windows dá
    private static nint HMonitorOf(string gdiName)
    {
        nint found = IntPtr.Zero;
        // The callback returns false to stop at the first match. Zero means no monitor has that
        // name right now.
        Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint h, nint hdc, ref Win32.RECT rc, nint d) =>
        {
            // cbSize must be set before GetMonitorInfo, or the call fails.
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>(), szDevice = "" };
            if (Win32.GetMonitorInfo(h, ref info) && string.Equals(info.szDevice, gdiName, StringComparison.OrdinalIgnoreCase))
            { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }
    // uma conversa com monitor por vez
    private static readonly object Gate = new();

    // lista de ajustes de cada monitor, lida uma vez
    private static readonly ConcurrentDictionary<string, DdcCaps> CapsCache = new();

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint hMonitor, out uint count);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(nint hMonitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetVCPFeatureAndVCPFeatureReply(nint hMonitor, byte code, out uint type, out uint current, out uint max);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool SetVCPFeature(nint hMonitor, byte code, uint value);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetCapabilitiesStringLength(nint hMonitor, out uint length);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool CapabilitiesRequestAndCapabilitiesReply(nint hMonitor, byte[] caps, uint length);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PHYSICAL_MONITOR
    {
        public nint hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szPhysicalMonitorDescription;
    }

    public sealed record Value(int Current, int Max);

    /// <summary>Abre o canal de controle, conversa com o monitor e fecha.
    /// Uma conversa por vez.</summary>
    private static T With<T>(string gdiName, Func<nint, T> talk, Func<string, T> fail)
    {
        // Every DDC/CI exchange is serialized across threads, retries and sleeps included, so one
        // slow monitor delays calls to the others.
        lock (Gate)
        {
        var hMon = HMonitorOf(gdiName);
        if (hMon == IntPtr.Zero) return fail("O Windows não achou esta tela agora. Atualize a página.");
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMon, out var n) || n == 0)
            return fail("O Windows não abriu o canal de controle deste monitor.");
        var phys = new PHYSICAL_MONITOR[n];
        if (!GetPhysicalMonitorsFromHMONITOR(hMon, n, phys))
            return fail("O Windows não abriu o canal de controle deste monitor.");
        try
        {
            // usa o primeiro monitor físico
            return talk(phys[0].hPhysicalMonitor);
        }
        finally
        {
            // Handles are released even when talk throws. The earlier fail paths return before any
            // handle exists.
            DestroyPhysicalMonitors(n, phys);
        }
        }
    }

    /// <summary>Tenta até 2x; alguns monitores não respondem de primeira.</summary>
    private static bool TryGet(nint h, byte code, out uint cur, out uint max)
    {
        // At most two attempts, each followed by a 40 ms sleep on failure, so an unanswered code
        // costs about 80 ms.
        for (var i = 0; i < 2; i++)
        {
            if (GetVCPFeatureAndVCPFeatureReply(h, code, out _, out cur, out max)) return true;
            Thread.Sleep(40);
        }
        cur = max = 0;
        return false;
    }

    /// <summary>Pede a lista de ajustes em vez de perguntar cada ajuste
    /// no escuro. Lê uma vez e guarda.</summary>
    private static DdcCaps CapsOf(nint h, string monitorId)
    {
        // The cache is keyed by monitor id, not by GDI name.
        if (CapsCache.TryGetValue(monitorId, out var cached)) return cached;
        var caps = new DdcCaps();
        try
        {
            // A length of 0, or of 65536 and above, is skipped and caps stays empty.
            if (GetCapabilitiesStringLength(h, out var len) && len > 0 && len < 65536)
            {
                var buf = new byte[len];
                if (CapabilitiesRequestAndCapabilitiesReply(h, buf, len))
                    caps = DdcCaps.Parse(Encoding.ASCII.GetString(buf).TrimEnd('\0'));
            }
        }
        catch { /* monitor que não aceita a pergunta: tenta do jeito antigo */ }
        // Only non-empty lists are cached, so a monitor that gave no list is asked again on the
        // next read.
        if (caps.Codes.Count > 0) CapsCache[monitorId] = caps;
        return caps;
    }

    /// <summary>Lê os ajustes. Notebook: o brilho dele é pelo
    /// teclado ou pela central do Windows.</summary>
    public static Reading Read(MonitorInfo m)
    {
        // The internal panel returns before any DDC/CI call.
        if (m.Connection == ConnectionType.Interna)
            return new Reading(false, "Tela do notebook: o brilho dela é pelas teclas do teclado ou pela central do Windows.", new DdcCaps(), new());
        return With(m.GdiName, h =>
        {
            var caps = CapsOf(h, m.Id);
            var vals = new Dictionary<byte, Value>();
            // brilho, contraste, volume, predefinição de cor, entrada
            foreach (var code in new byte[] { 0x10, 0x12, 0x62, 0x14, 0x60 })
            {
                // Com a lista: se o monitor NÃO se declara capaz, nem pergunta.
                if (caps.Codes.Count > 0 && !caps.Has(code)) continue;
                // With an empty caps list every code is asked for directly.
                if (TryGet(h, code, out var cur, out var max))
                    vals[code] = new Value((int)cur, (int)max);
            }
            // The read counts as success if at least one code answered.
            if (vals.Count > 0) return new Reading(true, null, caps, vals);
            return new Reading(false, m.Connection == ConnectionType.UsbDisplayLink
                    ? "O adaptador USB não repassa o controle do monitor. "
                      + $"Ligue o DDC/CI no menu do monitor ou controle pela tela ligada direto no computador."
                    : "O monitor não respondeu. Confira no menu dele se a opção DDC/CI está ligada.",
                caps, vals);
        }, err => new Reading(false, err, new DdcCaps(), new()));
    }

    /// <summary>Aplica um ajuste.</summary>
    public static string? Set(MonitorInfo m, byte code, int value)
    {
        // Only codes in VcpCodes.Writable pass. The value is not range-checked, and a negative one
        // wraps when cast to uint.
        if (Array.IndexOf(VcpCodes.Writable, code) is < 0)
            return "Esse ajuste não pode ser mudado pelo DisplayOS.";
        return With<string?>(m.GdiName, h =>
        {
            // tenta duas vezes: monitor lento às vezes perde o primeiro comando
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Two tries, 60 ms apart.
                if (SetVCPFeature(h, code, (uint)value)) return null;
                Thread.Sleep(60);
            }
            return "O monitor não aceitou o comando. Confira se o DDC/CI está ligado no menu dele.";
        }, err => err);
    }
    /// <summary>
    /// Clearing the cache makes the next read request each monitor's list again.
    /// </summary>
    public static void Forget() => CapsCache.Clear();
}
