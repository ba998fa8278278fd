using System.Runtime.InteropServices;
using DisplayOS.Core;

namespace DisplayOS.App.Native;

/// <summary>
/// Cria um modo de vídeo na NVIDIA (informação oficial da nvapi, público).
/// Graças a isto o modo fica DENTRO do painel de controle da própria
/// NVIDIA. A função exportada é só uma chave (nvapi_QueryInterface): o
/// resto é achado pelo número da função.
/// </summary>
internal static class Nvapi
{
    // números das funções, do arquivo oficial da nvapi
    private const uint ID_Initialize = 0x0150E828;          // NvAPI_Initialize
    private const uint ID_GetDisplayIdByDisplayName = 0xAE457190;
    private const uint ID_TryCustomDisplay = 0x1F7DB630;
    private const uint ID_SaveCustomDisplay = 0x49882876;
    private const uint ID_RevertCustomDisplayTrial = 0xCBBD40F0;
    private const uint ID_DeleteCustomDisplay = 0x552E5B9B;

    private const int NVAPI_OK = 0;
    // Tamanho errado dá recusa na chamada: a NVIDIA confere o
    // campo version contra o tamanho da estrutura.
    private const int SizeCustom = 144;
    /// <summary>
    /// The version word packs the struct size in the low 16 bits and version 1 above them: 144 |
    /// 0x10000 = 0x10090.
    /// </summary>
    private const uint CustomVer = (uint)(SizeCustom | (1 << 16));   // NVAPI_CUSTOM_DISPLAY_VER

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    /// <summary>A biblioteca da NVIDIA oferece modos personalizados?</summary>
    private static bool? _ok;
    public static bool Available
    {
        get
        {
            // The result is cached after the first probe, so a failed initialize is never retried
            // while the process runs.
            if (_ok is { } o) return o;
            // Any exception here, such as nvapi64.dll missing on a machine without the NVIDIA
            // driver, counts as not available.
            try
            {
                var init = Get<InitFn>(ID_Initialize);
                _ok = init != null && init() == NVAPI_OK;
            }
            catch { _ok = false; }
            return _ok.Value;
        }
    }

    private static T? Get<T>(uint id) where T : Delegate
    {
        var p = QueryInterface(id);
        // A zero pointer means the driver does not export that function id. Callers turn the null
        // into a user message.
        return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    // Nome como o Windows dá ("\\.\DISPLAY3").
    private static uint? DisplayId(string gdiName)
    {
        // Initialize must have succeeded before any other id is used. Available runs it only once.
        if (!Available) return null;
        var get = Get<GetIdByNameFn>(ID_GetDisplayIdByDisplayName);
        if (get != null && get(gdiName, out var id) == NVAPI_OK) return id;
        return null;
    }

    /// <summary>Monta o NV_CUSTOM_DISPLAY a partir da temporização.</summary>
    private static byte[] Build(DisplayTiming t)
    {
        // The buffer starts zeroed, so every field not written below stays zero.
        var b = new byte[SizeCustom];
        void F32(int o, float v) => BitConverter.TryWriteBytes(b.AsSpan(o, 4), v);
        // The value is cast to ushort, so anything above 65535 wraps.
        void U16(int o, int v) => BitConverter.TryWriteBytes(b.AsSpan(o, 2), (ushort)v);
        void U32(int o, uint v) => BitConverter.TryWriteBytes(b.AsSpan(o, 4), v);

        U32(0, CustomVer);
        U32(4, (uint)t.HActive);     // width
        U32(8, (uint)t.VActive);     // height
        U32(12, 32);     // colorDepth
        U32(16, 0);
        F32(20, 0f);
        F32(24, 0f);
        F32(28, 1.0f);
        F32(32, 1.0f);
        F32(36, 1.0f);
        F32(40, 1.0f);
        // tempos horizontais: active, FrontPorch, sync, total
        U16(44, t.HActive);
        U16(46, 0);
        U16(48, t.HFrontPorch);
        U16(50, t.HSync);
        U16(52, t.HTotal);
        // The polarity byte is inverted: 0 means positive sync and 1 means negative.
        b[54] = (byte)(t.HSyncPositive ? 0 : 1);
        U16(56, t.VActive);
        U16(58, 0);
        U16(60, t.VFrontPorch);
        U16(62, t.VSync);
        U16(64, t.VTotal);
        b[66] = (byte)(t.VSyncPositive ? 0 : 1);
        U16(68, 0);
        // Pixel clock in 10 kHz units: 148,500,000 Hz becomes 14850.
        U32(72, (uint)Math.Round(t.PixelClockHz / 10000.0));   // pixelClock, em 10 kHz
        // The whole-number rate goes here and thousandths go at 84: 59.94 Hz gives 60 and 59940.
        U16(80, (int)Math.Round(t.RefreshHz));
        U32(84, (uint)Math.Round(t.RefreshHz * 1000.0));          // refreshRateX1000
        U16(92, 1);
        return b;
    }

    /// <summary>Testa o modo na NVIDIA, ainda sem gravar.</summary>
    public static string? Try(string gdiName, DisplayTiming t)
    {
        var id = DisplayId(gdiName);
        if (id is null) return "A NVIDIA não reconheceu esta tela.";
        var f = Get<TryFn>(ID_TryCustomDisplay);
        if (f == null) return "Esta versão do driver NVIDIA não tem modos personalizados.";
        // One display id with count 1. This only tries the mode; Save keeps it and Revert undoes
        // it.
        var r = f([id.Value], 1, Build(t));
        if (r != NVAPI_OK) return $"A NVIDIA recusou o modo (código {r}).";
        return null;
    }
    public static string? Save(string gdiName)
    {
        var id = DisplayId(gdiName);
        var f = Get<SaveFn>(ID_SaveCustomDisplay);
        if (id is null || f == null) return "Não consegui gravar o modo na NVIDIA.";
        // After the count come outputOnly = 0 and monitorOnly = 1, as named in the delegate.
        var r = f([id.Value], 1, 0, 1);
        return r == NVAPI_OK ? null : $"A NVIDIA não gravou (código {r}).";
    }
    public static void Revert(string gdiName)
    {
        var id = DisplayId(gdiName);
        var f = Get<RevertFn>(ID_RevertCustomDisplayTrial);
        // This is silent when the display or the function is not found. Revert reports nothing.
        if (id is not null && f != null) f([id.Value], 1);
    }

    /// <summary>Apaga o modo de vez da NVIDIA. A NVIDIA procura o modo pelos
    /// números que passar, então monta a mesma estrutura.</summary>
    public static string? Delete(string gdiName, DisplayTiming t)
    {
        var id = DisplayId(gdiName);
        var f = Get<DeleteFn>(ID_DeleteCustomDisplay);
        if (id is null || f == null) return "Não consegui falar com a NVIDIA.";
        // The mode is matched by the values in the struct, so t must equal the timing that was
        // saved.
        var r = f([id.Value], 1, Build(t));
        return r == NVAPI_OK ? null : $"A NVIDIA não apagou (código {r}).";
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DeleteFn(uint[] ids, uint count, byte[] custom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetIdByNameFn([MarshalAs(UnmanagedType.LPStr)] string name, out uint displayId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TryFn(uint[] ids, uint count, byte[] custom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SaveFn(uint[] ids, uint count, uint outputOnly, uint monitorOnly);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RevertFn(uint[] ids, uint count);
}
