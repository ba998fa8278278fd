/*
 * Creates or resets a custom video mode on an AMD display through the ADL2 native API. Apply and
 * Remove both go through With: it creates an ADL context, reads the adapter table into a byte
 * buffer and finds the present adapter record whose GDI name matches. It then finds a connected,
 * mapped display on that adapter and runs the callback with the context, adapter index and display
 * index. Build packs a DisplayTiming into the 56-byte mode structure the callback sends. A null
 * result means success; otherwise the result is a Portuguese message, including for any exception
 * With catches.
 */
using System.Runtime.InteropServices;
using DisplayOS.Core;

namespace DisplayOS.App.Native;

/// <summary>
/// Cria um modo de vídeo na AMD pelo driver oficial dela (ADL = AMD Display
/// Library; a estrutura de modo personalizado é a parte pública do SDK).
/// Criar o modo exato faz o driver entregar o sinal pedido.
/// </summary>
internal static class Adl
{
    // ADLStatus.h
    private const int ADL_OK = 0;
    /// <summary>
    /// Apply sends the timing tagged with STANDARD_CUSTOM; Remove sends the same timing tagged with
    /// STANDARD_DRIVER_DEFAULT.
    /// </summary>
    private const int STANDARD_CUSTOM = 8;            // modo personalizado
    private const int STANDARD_DRIVER_DEFAULT = 16;   // 0x10, volta ao padrão do driver
    // polaridade positiva do sync
    private const short FLAG_HPOS = 4;
    private const short FLAG_VPOS = 8;

    // AdapterInfo e ADLDisplayInfo: só os campos do caminho feliz
    private const int SizeAdapterInfo = 1572;
    /// <summary>
    /// These offsets index into one record of the flat adapter buffer, so record i starts at i *
    /// SizeAdapterInfo.
    /// </summary>
    private const int OffAdapterIndex = 4;
    private const int OffDisplayName = 536;            // "\\.\DISPLAY3"
    private const int OffPresent = 792;
    /// <summary>
    /// Stride for walking the display array ADL returns; the int at OffInfoMask says which bits of
    /// the int at OffInfoValue are valid.
    /// </summary>
    private const int SizeDisplayInfo = 552;
    private const int OffInfoMask = 544;
    private const int OffInfoValue = 548;
    // ADL_DISPLAY_DISPLAYINFO_xxx
    private const int CONNECTED = 1;
    private const int MAPPED = 2;

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Create(MallocCb cb, int connectedOnly, out nint ctx);
    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Main_Control_Destroy(nint ctx);
    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint ctx, out int n);
    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Adapter_AdapterInfo_Get(nint ctx, byte[] info, int size);
    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Display_DisplayInfo_Get(nint ctx, int adapter, out int n, out nint infos, int forceDetect);
    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ADL2_Display_ModeTimingOverride_Set(nint ctx, int adapter, int display, byte[] modeInfo, int forceUpdate);

    // malloc que o ADL pede (liberado aqui com FreeHGlobal)
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint MallocCb(int size);
    /// <summary>
    /// The static field keeps the delegate reachable after it is passed to ADL. ADL allocates the
    /// display array through it, and With frees that array with FreeHGlobal.
    /// </summary>
    private static readonly MallocCb Malloc = size => Marshal.AllocHGlobal(size);

    // nome de 256 bytes, até o primeiro zero
    private static string AsciiZ(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 256).Split('\0')[0];

    /// <summary>Acha o indece do adaptador e do monitor para criar/apagar o modo.</summary>
    private static string? With(string gdiName, Func<nint, int, int, string?> act)
    {
        // ctx starts at zero so the outer finally destroys a context only if Create actually
        // produced one.
        nint ctx = IntPtr.Zero;
        try
        {
            if (ADL2_Main_Control_Create(Malloc, 1, out ctx) != ADL_OK) return "A biblioteca da AMD não iniciou.";
            if (ADL2_Adapter_NumberOfAdapters_Get(ctx, out var n) != ADL_OK || n <= 0) return "Nenhuma placa AMD encontrada.";
            var ad = new byte[SizeAdapterInfo * n];
            // Before the call, the first int of every record is set to the record size.
            for (int i = 0; i < n; i++) BitConverter.TryWriteBytes(ad.AsSpan(i * SizeAdapterInfo, 4), SizeAdapterInfo);
            if (ADL2_Adapter_AdapterInfo_Get(ctx, ad, ad.Length) != ADL_OK) return "A AMD não listou as saídas.";

            for (int i = 0; i < n; i++)
            {
                int o = i * SizeAdapterInfo;
                // Records with a zero present flag are skipped.
                if (BitConverter.ToInt32(ad, o + OffPresent) == 0) continue;
                // The name is read as ASCII up to the first NUL and compared without regard to
                // case.
                if (!AsciiZ(ad, o + OffDisplayName).Equals(gdiName, StringComparison.OrdinalIgnoreCase)) continue;
                var adapter = BitConverter.ToInt32(ad, o + OffAdapterIndex);
                // If the display query fails or returns a null pointer, the search moves on to the
                // next matching record instead of stopping.
                if (ADL2_Display_DisplayInfo_Get(ctx, adapter, out var cnt, out var ptr, 0) != ADL_OK || ptr == IntPtr.Zero)
                    continue;
                try
                {
                    for (int d = 0; d < cnt; d++)
                    {
                        var info = ptr + d * SizeDisplayInfo;
                        var displayIndex = Marshal.ReadInt32(info, 0);            // displayID.DisplayLogicalIndex
                        var mappedAdapter = Marshal.ReadInt32(info, 8);            // ADLDisplayID.iDisplayLogicalAdapterIndex
                        var mask = Marshal.ReadInt32(info, OffInfoMask);
                        var value = Marshal.ReadInt32(info, OffInfoValue);
                        // A bit counts only if it is set in value and marked valid in mask.
                        // Example: mask 3 and value 3 pass; value 1 gives 1, not 3, so that
                        // display is skipped. The display must also belong to this adapter. The
                        // early return still runs the inner finally, so the array is freed.
                        if ((value & mask & (CONNECTED | MAPPED)) == (CONNECTED | MAPPED) && mappedAdapter == adapter)
                            return act(ctx, adapter, displayIndex);
                    }
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
            // Reached when no present, name-matching record has a qualifying display.
            return "A AMD não achou esta tela.";
        }
        catch (DllNotFoundException) { return "A biblioteca da AMD não está instalada (driver Radeon ausente)."; }
        catch (EntryPointNotFoundException) { return "Esta versão do driver AMD não tem modos personalizados."; }
        catch (Exception ex) { return "Erro na biblioteca da AMD: " + ex.Message; }
        finally { if (ctx != IntPtr.Zero) { try { ADL2_Main_Control_Destroy(ctx); } catch { } } }
    }

    /// <summary>Monta o ADLDisplayMode (56 bytes) a partir da temporização.</summary>
    private static byte[] Build(DisplayTiming t, int standard)
    {
        var m = new byte[56];
        static void I32(byte[] b, int o, int v) => BitConverter.TryWriteBytes(b.AsSpan(o, 4), v);
        static void I16(byte[] b, int o, int v) => BitConverter.TryWriteBytes(b.AsSpan(o, 2), (ushort)v);
        // The standard value is written at both offset 0 and offset 4.
        I32(m, 0, standard);
        I32(m, 4, standard);
        // The refresh rate is rounded to a whole number, so 59.94 becomes 60.
        I32(m, 8, (int)Math.Round(t.RefreshHz));          // taxa vertical
        I32(m, 12, t.HActive);
        I32(m, 16, t.VActive);
        I32(m, 20, 36);
        I16(m, 24, (t.HSyncPositive ? FLAG_HPOS : 0) | (t.VSyncPositive ? FLAG_VPOS : 0));
        I16(m, 26, t.HTotal);                 // sHTotal
        I16(m, 28, t.HActive);                // sHDisplay
        // The sync start is active plus front porch. Example: 1920 + 88 = 2008.
        I16(m, 30, t.HActive + t.HFrontPorch);// sHSyncStart = onde o sync COMEÇA
        I16(m, 32, t.HSync);                  // sHSyncWidth = LARGURA do sync
        I16(m, 34, t.VTotal);
        I16(m, 36, t.VActive);
        I16(m, 38, t.VActive + t.VFrontPorch);
        I16(m, 40, t.VSync);
        // The pixel clock is stored in 10 kHz units in 16 bits, so 148,500,000 Hz becomes 14850.
        I16(m, 42, (int)Math.Round(t.PixelClockHz / 10000.0)); // sPixelClock: em 10 kHz
        return m;
    }

    public static string? Apply(string gdiName, DisplayTiming t)
    {
        // 65,535 × 10 kHz (655,350,000 Hz) is the largest clock the 16-bit field holds. Anything
        // above it would wrap when cast to ushort, so it is rejected here.
        if (t.PixelClockHz > 65_535L * 10 * 1000)
            return "Clock alto demais para a ferramenta da AMD.";
        return With(gdiName, (ctx, adapter, d) =>
        {
            var m = Build(t, STANDARD_CUSTOM);
            // The last argument, forceUpdate, is passed as 1. The driver's nonzero status code is
            // placed in the message.
            var r = ADL2_Display_ModeTimingOverride_Set(ctx, adapter, d, m, 1);
            if (r == ADL_OK) return null;
            return $"A AMD recusou o modo (código {r}).";
        });
    }

    public static string? Remove(string gdiName, DisplayTiming t)
    {
        return With(gdiName, (ctx, adapter, d) =>
        {
            // Remove does not delete anything by name. It resends the same timing tagged with the
            // driver-default standard.
            var m = Build(t, STANDARD_DRIVER_DEFAULT);
            var r = ADL2_Display_ModeTimingOverride_Set(ctx, adapter, d, m, 1);
            if (r == ADL_OK) return null;
            return $"A AMD não removeu (código {r}).";
        });
    }
}
