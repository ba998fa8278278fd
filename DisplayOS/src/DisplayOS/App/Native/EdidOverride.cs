/*
 * Lets the regular app apply, keep, discard or roll back an EDID override in a display device's
 * registry key through an elevated helper that is the same executable started with runas. Session
 * creates a named pipe, launches the helper with the pipe name and its own process id, then sends
 * one-line commands (SET, DISCARD, COMMIT, RESTORE) and turns each reply into null or a user
 * message. AdminMain checks the pipe owner, reads commands and passes them to Handle, which writes
 * EDID_OVERRIDE and restarts the display drivers. Per-path state in the helper records what to
 * undo, and closing the channel reverts every uncommitted SET.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using static DisplayOS.Core.Monitors.EdidParser;

namespace DisplayOS.App.Native;

// Sobrescrita universal de EDID: grava o bloco no registro do adaptador
// (HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\...\<medição>\Device Parameters\EDID_OVERRIDE)
// e reinicia o driver. Vale para qualquer fabricante; a persistência é do próprio Windows.
internal static class EdidOverride
{
    /// <summary>
    /// Subkey under Device Parameters holding the override as it stood before the first SET: a
    /// DWord "existia" (1 if an override existed) plus that override's binary values. It outlives
    /// the helper session, so RESTORE can use it later.
    /// </summary>
    public const string BackupKey = "EDID_OVERRIDE_DISPLAYOS_ANTES";
    private const uint DIGCF_PRESENT = 2u;
    private const uint DIF_PROPERTYCHANGE = 18u;
    private const uint DICS_PROPCHANGE = 3u;
    private const uint DICS_FLAG_GLOBAL = 1u;
    private const uint DI_NEEDRESTART = 128u;
    private const uint DI_NEEDREBOOT = 256u;
    /// <summary>
    /// Accepts only a two-level path under Enum\DISPLAY ending in Device Parameters, each level 1
    /// to 64 letters, digits, '_', '&amp;' or '-'. Handle answers ERR 2 for any other path, so pipe
    /// commands cannot reach other HKLM keys.
    /// </summary>
    private static readonly Regex SafePath = new(
        @"^SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\[A-Za-z0-9_&\-]{1,64}\\[A-Za-z0-9_&\-]{1,64}\\Device Parameters$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// True only when EDID_OVERRIDE exists and holds at least one value; an unresolved path or any
    /// registry error gives false.
    /// </summary>
    public static bool HasOverride(string? devicePath)
    {
        var p = RegistryKeyPath(devicePath);
        if (p == null) return false;
        try { using var k = Registry.LocalMachine.OpenSubKey(p + @"\EDID_OVERRIDE"); return k != null && k.ValueCount > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Applies the same SafePath check as the helper, so callers get null instead of a path that
    /// SET would reject.
    /// </summary>
    public static string? PathOf(string? devicePath)
    {
        var p = RegistryKeyPath(devicePath);
        return p != null && SafePath.IsMatch(p) ? p : null;
    }

    // ===== helper elevado =====

    public static int AdminMain(string[] args)
    {
        // args[1] must be the pipe name StartAsync builds (32 lowercase hex digits from a GUID in
        // "N" format) and args[2] the server's process id; otherwise exit code 2 without
        // connecting.
        if (args.Length < 3 || !Regex.IsMatch(args[1], @"^DisplayOS-admin-[0-9a-f]{32}$")) return 2;
        // Per path, the override at the first SET or last COMMIT (null means none); DISCARD and
        // channel close write this back.
        var started = new Dictionary<string, Dictionary<string, byte[]>?>();
        // Paths with a SET not yet committed or discarded; the finally block reverts each one.
        var pending = new HashSet<string>();
        // Paths whose BackupKey was created in this session; it is deleted again when that change
        // is undone, so a later session records the real original.
        var createdBackup = new HashSet<string>();
        try
        {
            using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut);
            // só aceita conexão vinda do processo regular que nos elevou
            pipe.Connect(30000);
            // Serves only the process whose id StartAsync passed on the command line; a mismatch
            // returns 2 before any command is read.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid)
                || serverPid.ToString() != args[2]) return 2;
            using var r = new StreamReader(pipe, Encoding.ASCII);
            using var w = new StreamWriter(pipe, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
            while (true)
            {
                var readTask = r.ReadLineAsync();
                // A wait of more than 10 minutes for the next command also ends the session, so
                // uncommitted overrides are reverted.
                if (!readTask.Wait(TimeSpan.FromMinutes(10))) break;   // pais sumiram: sai e restaura
                var line = readTask.Result;
                // A closed pipe (null) and BYE both end the loop the same way, through the revert
                // in finally.
                if (line == null || line == "BYE") break;
                // Fields are split on spaces, which is why Session sends spaces in paths as '|'.
                var parts = line.Split(' ');
                string reply;
                try { reply = Handle(parts, started, pending, createdBackup); }
                catch { reply = "ERR 5"; }
                w.WriteLine(reply);
            }
        }
        catch { /* falhas de pipe: cai no restauro */ }
        finally
        {
            // todo override gravado sem COMMIT deixa de existir ao fechar o canal
            var changed = false;
            // Writes back the started value for each pending path (GetValueOrDefault gives null,
            // which deletes the override) and removes a backup made this session; failures on one
            // path are skipped.
            foreach (var p in pending)
            {
                try
                {
                    using var dev = Registry.LocalMachine.OpenSubKey(p, true);
                    if (dev == null) continue;
                    WriteOverride(dev, started.GetValueOrDefault(p));
                    changed = true;
                    if (createdBackup.Contains(p))
                        try { dev.DeleteSubKeyTree(BackupKey, throwOnMissingSubKey: false); } catch { }
                }
                catch { }
            }
            // Drivers are restarted once for all reverted devices, not once per path.
            if (changed) RestartDisplayDrivers();
        }
        // Reached after pipe failures too; only the argument and process-id checks return 2.
        return 0;
    }

    // Canal persistente com o helper elevado (um UAC para a sessão do app).
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Commands go out one at a time, and each awaits its reply line; Dispose sends BYE so the
        /// helper reverts whatever was not committed.
        /// </summary>
        private readonly NamedPipeServerStream _pipe;
        private readonly StreamReader _r;
        private readonly StreamWriter _w;
        private readonly Process _proc;
        private readonly AppLog _log;

        private Session(NamedPipeServerStream pipe, Process proc, AppLog log)
        {
            _pipe = pipe; _proc = proc; _log = log;
            // leaveOpen keeps the pipe alive when the reader and writer are disposed; Dispose
            // closes it afterwards.
            _r = new StreamReader(pipe, Encoding.ASCII, false, 1024, leaveOpen: true);
            _w = new StreamWriter(pipe, Encoding.ASCII, 1024, leaveOpen: true)
            { AutoFlush = true, NewLine = "\n" };
        }

        public static async Task<(Session?, string?)> StartAsync(AppLog log)
        {
            var nonce = "DisplayOS-admin-" + Guid.NewGuid().ToString("N");
            // Allows a single instance of this name; the Asynchronous option makes the cancellable
            // connection wait below work.
            var pipe = new NamedPipeServerStream(nonce, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Process? proc;
            try
            {
                // Shell execute with the runas verb raises the UAC prompt. The pipe name and this
                // process id become args[1] and args[2] in AdminMain.
                var psi = new ProcessStartInfo(Environment.ProcessPath!,
                    $"--admin-sessao {nonce} {Environment.ProcessId}")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                proc = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            { pipe.Dispose(); return (null, "Você não autorizou a permissão de administrador, então o método universal não foi usado."); }
            catch (Exception e)
            { pipe.Dispose(); log.Error("Abrir administrador", e); return (null, "Não consegui abrir o processo de administrador: " + e.Message); }
            // A null process means no new process handle was returned, which is treated as
            // failure.
            if (proc == null) { pipe.Dispose(); return (null, "O Windows não abriu o pedido de permissão."); }
            // The helper gets 60 s to connect; on timeout it is killed and both handles are
            // released.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try { await pipe.WaitForConnectionAsync(cts.Token); }
            catch
            {
                try { proc.Kill(); } catch (Exception e) { log.Error("Fechar administrador", e); }
                proc.Dispose();
                pipe.Dispose();
                return (null, "O processo de administrador não respondeu.");
            }
            return (new Session(pipe, proc, log), null);
        }

        /// <summary>
        /// Returns null for OK, otherwise a message: ERR 2 for rejected data or path, ERR 3 for a
        /// failed registry write, ERR 4 when the drivers did not restart cleanly, null when the
        /// helper closed the pipe, and a generic text for other replies such as ERR 5.
        /// </summary>
        private async Task<string?> Send(string line, int timeoutSec = 60)
        {
            try
            {
                await _w.WriteLineAsync(line);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
                var reply = await _r.ReadLineAsync(cts.Token);
                // Only the command word is logged, keeping Base64 EDID data and paths out of the
                // log.
                _log.Info("Administrador: " + line.Split(' ')[0] + " → " + reply);
                return reply switch
                {
                    "OK" => null,
                    "ERR 2" => "Os dados do EDID não passaram na conferência de segurança. Nada foi gravado.",
                    "ERR 3" => "O Windows não deixou gravar no registro. Nada ficou pela metade.",
                    "ERR 4" => "Gravou, mas o driver de vídeo não reiniciou; o modo novo só aparece depois de reiniciar o computador.",
                    null => "O processo de administrador fechou.",
                    _ => "Falhou (" + reply + ")."
                };
            }
            catch (Exception e)
            { _log.Error("Canal do administrador", e); return "Perdi a comunicação com o processo de administrador."; }
        }

        /// <summary>
        /// Base64 contains no spaces or '|', so it stays one field. Commands that restart drivers
        /// (including their 4 s pause) get 90 s, and COMMIT gets 60 s.
        /// </summary>
        public Task<string?> Apply(string regPath, byte[] edid)
            => Send("SET " + regPath.Replace(' ', '|') + " " + Convert.ToBase64String(edid), 90);
        public Task<string?> Discard(string regPath) => Send("DISCARD " + regPath.Replace(' ', '|'), 90);
        public Task<string?> Commit(string regPath) => Send("COMMIT " + regPath.Replace(' ', '|'), 60);
        public Task<string?> Restore(string regPath) => Send("RESTORE " + regPath.Replace(' ', '|'), 90);

        /// <summary>
        /// Waits up to 15 s for the helper to finish reverting before closing handles; a failed BYE
        /// write is ignored because the pipe may already be gone.
        /// </summary>
        public void Dispose()
        {
            try { _w.WriteLine("BYE"); } catch { }
            try { _proc.WaitForExit(15000); } catch { }
            _r.Dispose(); _w.Dispose(); _pipe.Dispose(); _proc.Dispose();
        }
    }

    /// <summary>
    /// The path is checked against SafePath and must already exist before any command runs; an
    /// unknown command or a missing key gives ERR 2.
    /// </summary>
    private static string? Handle(
        string[] parts,
        Dictionary<string, Dictionary<string, byte[]>?> start,
        HashSet<string> pending,
        HashSet<string> createdBackup)
    {
        if (parts.Length < 2) return "ERR 2";
        // Reverses the '|' encoding that Session applies.
        var regPath = parts[1].Replace('|', ' ');
        if (!SafePath.IsMatch(regPath)) return "ERR 2";
        using var dev = Registry.LocalMachine.OpenSubKey(regPath, true);
        if (dev == null) return "ERR 2";
        switch (parts[0])
        {
            case "SET":
            {
                if (parts.Length < 3) return "ERR 2";
                byte[] e;
                try { e = Convert.FromBase64String(parts[2]); } catch { return "ERR 2"; }
                if (!Valid(e)) return "ERR 2";
                // Read before anything is written; it feeds the backup, the started entry and the
                // rollback after a failed write.
                var currentOverride = ReadOverride(dev);
                // guarda o original uma vez por adaptador
                using var backup = dev.OpenSubKey(BackupKey);
                // If a backup exists from an earlier SET, in this or a previous session, it is
                // kept, so it always reflects the state before the first SET.
                var redundant = backup != null;
                if (!redundant)
                {
                    try
                    {
                        var bk = dev.CreateSubKey(BackupKey)!;
                        try
                        {
                            bk.SetValue("existia", currentOverride != null ? 1 : 0, RegistryValueKind.DWord);
                            if (currentOverride != null)
                                foreach (var kv in currentOverride)
                                    bk.SetValue(kv.Key, kv.Value, RegistryValueKind.Binary);
                            // Recorded only after every backup value was written.
                            createdBackup.Add(regPath);
                        }
                        finally { bk!.Dispose(); }
                    }
                    catch
                    {
                        // A half-written backup is removed so a later SET or RESTORE never treats
                        // it as complete.
                        try { dev.DeleteSubKeyTree(BackupKey, throwOnMissingSubKey: false); } catch { }
                        return "ERR 3";
                    }
                }
                // Later SETs do not move this entry; only COMMIT updates it.
                if (!start.ContainsKey(regPath)) start[regPath] = currentOverride;
                var blocks = new Dictionary<string, byte[]>();
                // Blocks are named "0", "1", ...; for example 256 bytes give "0" = bytes 0–127 and
                // "1" = bytes 128–255. Valid limits this to 1 to 4 blocks.
                for (var i = 0; i < e.Length / 128; i++)
                    blocks[i.ToString()] = e.AsSpan(i * 128, 128).ToArray();
                // On failure, the previous override is written back and ERR 3 is returned without
                // marking the path pending.
                if (!WriteOverride(dev, blocks))
                { WriteOverride(dev, currentOverride); return "ERR 3"; }
                // Marked pending before the restart, so even with ERR 4 the write is reverted when
                // the channel closes.
                pending.Add(regPath);
                return RestartDisplayDrivers() ? "OK" : "ERR 4";
            }
            case "DISCARD":
                // No started entry means no SET since the session began or since the last RESTORE.
                if (!start.TryGetValue(regPath, out var orig)) return "OK";   // não foi tocado
                if (!WriteOverride(dev, orig)) return "ERR 3";
                pending.Remove(regPath);
                if (createdBackup.Remove(regPath))
                    try { dev.DeleteSubKeyTree(BackupKey, throwOnMissingSubKey: false); } catch { }
                return RestartDisplayDrivers() ? "OK" : "ERR 4";
            // Keeps the current override: closing no longer reverts it, the backup stays for a
            // later RESTORE, and DISCARD now returns here. No driver restart.
            case "COMMIT":
                pending.Remove(regPath);
                createdBackup.Remove(regPath);
                start[regPath] = ReadOverride(dev);
                return "OK";
            // Returns to the state saved in the backup, then deletes the backup and clears all
            // session state for the path.
            case "RESTORE":
            {
                Dictionary<string, byte[]>? original = null;
                using (var bk = dev.OpenSubKey(BackupKey))
                {
                    if (bk == null) return "OK";   // nada foi tocado
                    // Only a DWord "existia" equal to 1 restores saved values; anything else
                    // leaves original null, which deletes the override.
                    if (bk.GetValue("existia") is int had && had == 1)
                    {
                        original = new Dictionary<string, byte[]>();
                        foreach (var name in bk.GetValueNames())
                            if (name != "existia" && bk.GetValue(name) is byte[] bb) original[name] = bb;
                    }
                }
                if (!WriteOverride(dev, original)) return "ERR 3";
                try { dev.DeleteSubKeyTree(BackupKey, throwOnMissingSubKey: false); } catch { }
                pending.Remove(regPath);
                start.Remove(regPath);
                createdBackup.Remove(regPath);
                return RestartDisplayDrivers() ? "OK" : "ERR 4";
            }
            default:
                return "ERR 2";
        }
    }

    /// <summary>
    /// Returns the binary values of EDID_OVERRIDE by name, skipping non-binary ones; null when the
    /// key is missing or empty.
    /// </summary>
    private static Dictionary<string, byte[]>? ReadOverride(RegistryKey dev)
    {
        using var k = dev.OpenSubKey("EDID_OVERRIDE");
        if (k == null || k.ValueCount == 0) return null;
        var d = new Dictionary<string, byte[]>();
        foreach (var name in k.GetValueNames())
            if (k.GetValue(name) is byte[] b) d[name] = b;
        return d;
    }

    // Escreve os blocos em EDID_OVERRIDE (ou apaga a chave quando não há blocos)
    // e remove valores que não fazem parte do novo conjunto.
    private static bool WriteOverride(RegistryKey dev, Dictionary<string, byte[]>? blocks)
    {
        try
        {
            dev.DeleteSubKeyTree("EDID_OVERRIDE_DISPLAYOS_NOVO", throwOnMissingSubKey: false);
            // Null means no override, so the whole EDID_OVERRIDE key is removed.
            if (blocks == null)
            {
                dev.DeleteSubKeyTree("EDID_OVERRIDE", throwOnMissingSubKey: false);
                return true;
            }
            // Sort key: "0" is -1, numeric names are their number, others are 0; in descending
            // order, {"0","1","2"} is written as "2", "1", then "0".
            using var tmp = dev.CreateSubKey("EDID_OVERRIDE")!;
            // bloco 0 gravado por último
            foreach (var kv in blocks.OrderByDescending(x => x.Key == "0" ? -1
                    : (int.TryParse(x.Key, out var n) ? n : 0)))
                tmp.SetValue(kv.Key, kv.Value, RegistryValueKind.Binary);
            // Drops values outside the new set; for example, going from two blocks to one removes
            // "1".
            foreach (var name in tmp.GetValueNames())
                if (!blocks.ContainsKey(name)) tmp.DeleteValue(name, throwOnMissingValue: false);
            // Any registry exception returns false, which callers report as ERR 3.
            return true;
        }
        catch { return false; }
    }

    // base EDID: assinatura, comprimento por extensão e checksum global
    private static bool Valid(byte[] e)
    {
        // Lengths 128, 256, 384 or 512 pass, meaning 1 to 4 blocks.
        if (e.Length < 128 || e.Length % 128 != 0 || e.Length > 512) return false;
        // The fixed 8-byte EDID header.
        byte[] sig = { 0, 255, 255, 255, 255, 255, 255, 0 };
        for (var i = 0; i < 8; i++) if (e[i] != sig[i]) return false;
        // Byte 126 is the extension count, so 384 bytes need e[126] == 2.
        if (1 + e[126] != e.Length / 128) return false;
        // Each 128-byte block must pass its own checksum.
        for (var i = 0; i < e.Length / 128; i++) if (!EdidEditor.ChecksumOk(e, i)) return false;
        return EdidParser.Parse(e).Valid;
    }

    /// <summary>
    /// Setup class whose present devices RestartDisplayDrivers enumerates.
    /// </summary>
    private static readonly Guid DisplayClass = new("4d36e968-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// Asks the class installer to apply a global property change to each present device of the
    /// class, which restarts it. Returns true only when at least one device accepted and none
    /// reported that a restart or reboot is needed.
    /// </summary>
    private static bool RestartDisplayDrivers()
    {
        var diguid = DisplayClass;
        var set = SetupDiGetClassDevs(ref diguid, IntPtr.Zero, IntPtr.Zero, 0x2 /*DIGCF_PRESENT*/);
        // Rejects a null handle and the all-ones invalid handle value.
        if (set == IntPtr.Zero || set == new IntPtr(-1)) return false;
        var any = false;
        var needs = false;
        try
        {
            // Enumerates by index until SetupDiEnumDeviceInfo fails at the end of the list.
            for (uint i = 0; ; i++)
            {
                var data = new SP_DEVINFO_DATA
                {
                    cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
                };
                if (!SetupDiEnumDeviceInfo(set, i, ref data)) break;
                var p = new SP_PROPCHANGE_PARAMS
                {
                    cbSize = 8,                  // sizeof(SP_CLASSINSTALL_HEADER)
                    InstallFunction = DIF_PROPERTYCHANGE,
                    StateChange = DICS_PROPCHANGE,
                    Scope = DICS_FLAG_GLOBAL
                };
                if (SetupDiSetClassInstallParams(set, ref data,
                        ref p, Marshal.SizeOf<SP_PROPCHANGE_PARAMS>())
                    && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref data))
                {
                    any = true;
                    var prms = new SP_DEVINSTALL_PARAMS
                    {
                        cbSize = (uint)Marshal.SizeOf<SP_DEVINSTALL_PARAMS>(),
                        DriverPath = ""
                    };
                    // Restart or reboot flags mean the change waits for a reboot, which makes the
                    // result false and the reply ERR 4.
                    if (SetupDiGetDeviceInstallParams(set, ref data, ref prms)
                        && (prms.Flags & (DI_NEEDRESTART | DI_NEEDREBOOT)) != 0)
                        needs = true;
                }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // The pause runs even when no device was restarted.
        Thread.Sleep(4000);   // driver regrava ajustes ao assumir de novo
        return any && !needs;
    }

    /// <summary>
    /// Sequential layout for the W entry point, with DriverPath stored inline as 260 UTF-16
    /// characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SP_DEVINSTALL_PARAMS
    {
        public uint cbSize;
        public uint Flags;
        public uint FlagsEx;
        public IntPtr hwndParent;
        public IntPtr InstallMsgHandler;
        public IntPtr InstallMsgHandlerContext;
        public IntPtr FileQueue;
        public UIntPtr ClassInstallReserved;
        public uint Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DriverPath;
    }

    internal struct SP_DEVINFO_DATA { public uint cbSize; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }
    internal struct SP_PROPCHANGE_PARAMS
    {
        public uint cbSize; public uint InstallFunction; public uint StateChange;
        public uint Scope; public uint HwProfile;
    }

    /// <summary>
    /// AdminMain uses this to get the id of the process that owns the pipe server.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverPid);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwnd, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(IntPtr set, ref SP_DEVINFO_DATA data, ref SP_PROPCHANGE_PARAMS p, int size);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint function, IntPtr set, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstallParamsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstallParams(IntPtr set, ref SP_DEVINFO_DATA data, ref SP_DEVINSTALL_PARAMS p);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}
