// What .NET Framework 4.8 lacks and the Polyfill package does not bring (or, for the process path,
// brings in a form that names the Mono runtime instead of DisplayOS.exe).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class FrameworkPolyfills
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(Environment)
    {
        public static int ProcessId
        {
            get { using var p = Process.GetCurrentProcess(); return p.Id; }
        }

        /// <summary>DisplayOS.exe itself; under Mono the process's own file is the runtime.</summary>
        public static string? ProcessPath
        {
            get
            {
                var self = typeof(FrameworkPolyfills).Assembly.Location;
                if (!string.IsNullOrEmpty(self)) return self;
                using var p = Process.GetCurrentProcess();
                return p.MainModule?.FileName;
            }
        }
    }

    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo()
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            try { return new GCMemoryInfo(GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0); }
            catch (Exception) { return new GCMemoryInfo(0); }
        }
    }

    extension(Application)
    {
        /// <summary>HighDpiMode's order matches the DPI_AWARENESS_CONTEXT values -1 to -5.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(-(int)mode - 1); }
            catch (Exception) { return false; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);
}

namespace System
{
    internal readonly record struct GCMemoryInfo(long TotalAvailableMemoryBytes);
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Runtime.InteropServices
{
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
        private static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr handle);

        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            try { handle = LoadLibrary(libraryPath); }
            catch (Exception) { handle = IntPtr.Zero; }
            return handle != IntPtr.Zero;
        }

        public static void Free(IntPtr handle)
        {
            try { FreeLibrary(handle); } catch (Exception) { }
        }
    }
}
