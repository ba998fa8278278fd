/*
 * Applies or removes an EDID override on one Intel display output through ControlLib.dll.
 * WithOutput starts the library, walks devices and their outputs, runs an action on the output
 * whose id matches targetId and then closes the library. Edid builds the 40-byte argument block in
 * unmanaged memory for the management call. Override and Undo combine the two, returning null on
 * success or a user message.
 */
using System;
using System.Runtime.InteropServices;

namespace DisplayOS.App.Native;

// Biblioteca da própria Intel (ControlLib.dll) para sobrescrever o EDID da placa Intel.
// Estruturas do igcl_api.h da Intel; offsets alinhados a 64 bits.
internal static class Igcl
{
    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlInit(byte[] initArgs, out IntPtr api);

    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlClose(IntPtr api);

    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlEnumerateDevices(IntPtr api, ref uint count, [Out] IntPtr[]? devices);

    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlEnumerateDisplayOutputs(IntPtr device, ref uint count, [Out] IntPtr[]? outputs);

    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlGetDisplayProperties(IntPtr output, byte[] props);

    // args = 40 B: size@0, operação@8, tipo de EDID@12, edidByteSize@16,
    // edidBuffer (ponteiro)@24.
    [DllImport("ControlLib.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ctlEdidManagement(IntPtr output, IntPtr args);

    private const int CTL_RESULT_SUCCESS = 0;
    private const uint CTL_IMPL_VERSION = (1u << 16) | 1u;
    private const int OP_OVERRIDE_EDID = 4;
    private const int OP_UNDO_OVERRIDE_EDID = 5;
    private const int EDID_TYPE_OVERRIDE = 2;

    /// <summary>
    /// Only the first matching output is used. A missing library or entry point, no devices, no
    /// match or any exception each become a message, and ctlClose runs whenever init returned a
    /// handle.
    /// </summary>
    private static string? WithOutput(uint targetId, Func<IntPtr, string?> act)
    {
        IntPtr api = IntPtr.Zero;
        try
        {
            // 36-byte init block: size at offset 0, zero at 4, and at 8 the version (1 << 16) | 1
            // = 0x00010001.
            var init = new byte[36];
            BitConverter.TryWriteBytes(init.AsSpan(0, 4), 36u);
            init[4] = 0; // AppVersion
            BitConverter.TryWriteBytes(init.AsSpan(8, 4), CTL_IMPL_VERSION);
            if (ctlInit(init, out api) != CTL_RESULT_SUCCESS || api == IntPtr.Zero)
                return "A biblioteca da Intel não iniciou.";
            uint count = 0;
            // Two-call pattern: a null array returns the count, then the second call fills the
            // array.
            if (ctlEnumerateDevices(api, ref count, null) != CTL_RESULT_SUCCESS || count == 0)
                return "Nenhuma placa Intel encontrada pela ferramenta da Intel.";
            var devs = new IntPtr[count];
            ctlEnumerateDevices(api, ref count, devs);
            foreach (var dev in devs)
            {
                uint oc = 0;
                if (ctlEnumerateDisplayOutputs(dev, ref oc, null) != CTL_RESULT_SUCCESS || oc == 0)
                    continue;
                var outs = new IntPtr[oc];
                ctlEnumerateDisplayOutputs(dev, ref oc, outs);
                foreach (var o in outs)
                {
                    // The size is written at offset 0; the uint at offset 8 is compared with
                    // targetId.
                    var dp = new byte[200];
                    BitConverter.TryWriteBytes(dp.AsSpan(0, 4), 200u);
                    if (ctlGetDisplayProperties(o, dp) != CTL_RESULT_SUCCESS) continue;
                    if (BitConverter.ToUInt32(dp, 8) != targetId) continue; // TargetID em displayOutput.Id
                    return act(o);
                }
            }
            return "A ferramenta da Intel não achou esta tela.";
        }
        catch (DllNotFoundException) { return "A ferramenta da Intel (ControlLib) não está instalada com este driver."; }
        catch (EntryPointNotFoundException) { return "Esta versão do driver Intel não tem a função de EDID."; }
        catch (Exception e) { return "Erro na ferramenta da Intel: " + e.Message; }
        finally { if (api != IntPtr.Zero) try { ctlClose(api); } catch { } }
    }

    private static string? Edid(IntPtr output, int op, byte[]? edid)
    {
        // Both the argument block and a copy of the EDID live in unmanaged memory and are freed in
        // finally.
        IntPtr buf = Marshal.AllocHGlobal(40), ebuf = edid != null ? Marshal.AllocHGlobal(edid.Length) : IntPtr.Zero;
        try
        {
            // Zeroed first, so Undo sends size 0 and a null buffer pointer.
            for (var i = 0; i < 40; i++) Marshal.WriteByte(buf, i, 0);
            Marshal.WriteInt32(buf, 0, 40);
            Marshal.WriteInt32(buf, 8, op);
            Marshal.WriteInt32(buf, 12, EDID_TYPE_OVERRIDE);
            if (edid != null)
            {
                Marshal.Copy(edid, 0, ebuf, edid.Length);
                Marshal.WriteInt32(buf, 16, edid.Length);
                Marshal.WriteIntPtr(buf, 24, ebuf);
            }
            var r = ctlEdidManagement(output, buf);
            // Non-zero results are shown as eight hex digits, for example 0x40000001.
            return r == CTL_RESULT_SUCCESS ? null : $"A Intel recusou (código 0x{r:X8}).";
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            if (ebuf != IntPtr.Zero) Marshal.FreeHGlobal(ebuf);
        }
    }

    public static string? Override(uint targetId, byte[] edid)
    {
        var err = WithOutput(targetId, o => Edid(o, OP_OVERRIDE_EDID, edid));
        // Only a successful call blocks the caller for 3 s; errors return at once.
        if (err == null) System.Threading.Thread.Sleep(3000);
        return err;
    }

    public static string? Undo(uint targetId)
    {
        var err = WithOutput(targetId, o => Edid(o, OP_UNDO_OVERRIDE_EDID, null));
        if (err == null) System.Threading.Thread.Sleep(3000);
        return err;
    }
}
