/*
 * Reads the active monitor layout from Windows and writes a new one back. GetMonitors takes the
 * active DisplayConfig paths and resolves each path's target and source names. It then adds
 * current GDI settings, the mode list, adapter and driver details, and EDID read from the
 * registry. Snapshot turns that reading into placements. Apply takes placements and repairs the
 * primary and origin rule, checks every mode and test-applies each screen, stages all changes in
 * the registry without a reset, then commits once, restoring the staged screens if anything fails.
 * Verify reads the monitors again and reports size or rate mismatches.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using OblaLin;

namespace DisplayOS.App.Native;

/// Leitura e gravação da configuração de monitores.
/// Tudo que vai ao sistema passa aqui: DisplayConfig para identificar corretamente,
/// EnumDisplaySettings para listar modos e ChangeDisplaySettingsEx para aplicar.
internal sealed class DisplayService
{
    /// <summary>
    /// The log receives query failures, EDID read errors and apply results; it is the only
    /// per-instance state, since the driver cache is static and shared.
    /// </summary>
    readonly AppLog _log;
    public DisplayService(AppLog log) { _log = log; }

    // ---- leitura -----------------------------------------------------------

    public List<MonitorInfo> GetMonitors()
    {
        // A failure before the paths are read returns this empty list instead of throwing.
        var result = new List<MonitorInfo>();
        uint pathCount = 0, modeCount = 0;
        Win32.DISPLAYCONFIG_PATH_INFO[] paths = Array.Empty<Win32.DISPLAYCONFIG_PATH_INFO>();
        Win32.DISPLAYCONFIG_MODE_INFO[] modes = Array.Empty<Win32.DISPLAYCONFIG_MODE_INFO>();

        // Seeded with the buffer-too-small code so the loop runs at least once; the sizes can
        // change between the size call and the query, so the pair is retried up to five times
        // while the query keeps reporting a too-small buffer.
        int r = Win32.ERROR_INSUFFICIENT_BUFFER;
        for (int tries = 0; tries < 5 && r == Win32.ERROR_INSUFFICIENT_BUFFER; tries++)
        {
            if (Win32.GetDisplayConfigBufferSizes(Win32.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount) != 0)
                return result;
            paths = new Win32.DISPLAYCONFIG_PATH_INFO[pathCount];
            modes = new Win32.DISPLAYCONFIG_MODE_INFO[modeCount];
            // QueryDisplayConfig rewrites pathCount and modeCount with the number of entries it
            // filled, which is why the loops and bounds checks below use those counts rather than
            // the array lengths.
            r = Win32.QueryDisplayConfig(Win32.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
        }
        if (r != 0) { _log.Error("QueryDisplayConfig falhou: " + r); return result; }

        // Keys are compared case-insensitively, and the table is built once per call so
        // AdapterFriendly can match every path against the same EnumDisplayDevices list.
        var adapters = GetAdapters().ToDictionary(a => a.DeviceId, a => a.Name, StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < pathCount; i++)
        {
            var p = paths[i];
            if ((p.flags & Win32.DISPLAYCONFIG_PATH_ACTIVE) == 0) continue;

            var target = new Win32.DISPLAYCONFIG_TARGET_DEVICE_NAME { monitorFriendlyDeviceName = "", monitorDevicePath = "" };
            // The header picks the request type and the adapter/target it applies to; the result
            // code is ignored, so on failure the names stay empty and the fallbacks in the
            // initializer below apply.
            target.header.type = Win32.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
            target.header.size = (uint)Marshal.SizeOf<Win32.DISPLAYCONFIG_TARGET_DEVICE_NAME>();
            target.header.adapterId = p.targetInfo.adapterId;
            target.header.id = p.targetInfo.id;
            Win32.DisplayConfigGetDeviceInfo(ref target);

            var source = new Win32.DISPLAYCONFIG_SOURCE_DEVICE_NAME { viewGdiDeviceName = "" };
            source.header.type = Win32.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
            source.header.size = (uint)Marshal.SizeOf<Win32.DISPLAYCONFIG_SOURCE_DEVICE_NAME>();
            source.header.adapterId = p.sourceInfo.adapterId;
            source.header.id = p.sourceInfo.id;
            Win32.DisplayConfigGetDeviceInfo(ref source);

            // Id prefers the monitor device path, which ReadEdid needs to find the EDID key,
            // falling back to the GDI source name. AdapterLuid puts HighPart in the upper 32 bits
            // and casts LowPart to uint so its sign bit cannot spread: HighPart 0 with LowPart
            // 0x80000000 gives 2147483648, not a negative value. Any rotation other than the three
            // listed constants maps to 0.
            var m = new MonitorInfo
            {
                Id = string.IsNullOrEmpty(target.monitorDevicePath) ? source.viewGdiDeviceName : target.monitorDevicePath,
                GdiName = source.viewGdiDeviceName,
                Name = string.IsNullOrWhiteSpace(target.monitorFriendlyDeviceName) ? "Monitor" : target.monitorFriendlyDeviceName,
                OutputTechnology = target.outputTechnology,
                Connection = VideoPortDiagnostics.FromOutputTechnology(target.outputTechnology),
                Rotation = p.targetInfo.rotation switch { Win32.DISPLAYCONFIG_ROTATION_ROTATE90 => 90, Win32.DISPLAYCONFIG_ROTATION_ROTATE180 => 180, Win32.DISPLAYCONFIG_ROTATION_ROTATE270 => 270, _ => 0 },
                TargetId = p.targetInfo.id,
                AdapterLuid = ((long)p.targetInfo.adapterId.HighPart << 32) | (uint)p.targetInfo.adapterId.LowPart,
            };

            // The rate is a fraction, e.g. 59940/1000 becomes 59.94; a zero denominator leaves Hz
            // at 0 so the GDI frequency fills it in below.
            if (p.targetInfo.refreshRate.Denominator != 0)
                m.Hz = Math.Round((double)p.targetInfo.refreshRate.Numerator / p.targetInfo.refreshRate.Denominator, 2);

            // modeInfoIdx points into modes; the bound and type checks keep PixelRate unset when
            // the index is out of range or names a non-target entry.
            uint im = p.targetInfo.modeInfoIdx;
            if (im < modeCount && modes[im].infoType == Win32.DISPLAYCONFIG_MODE_INFO_TYPE_TARGET)
                m.PixelRate = modes[im].targetVideoSignalInfo.pixelRate;

            var an = new Win32.DISPLAYCONFIG_ADAPTER_NAME { adapterDevicePath = "" };
            an.header.type = Win32.DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME;
            an.header.size = (uint)Marshal.SizeOf<Win32.DISPLAYCONFIG_ADAPTER_NAME>();
            an.header.adapterId = p.targetInfo.adapterId;
            if (Win32.DisplayConfigGetDeviceInfo(ref an) == 0)
                m.AdapterName = AdapterFriendly(an.adapterDevicePath, adapters);

            var dm = Win32.DEVMODE.Fill();
            // ENUM_CURRENT_SETTINGS reads the live mode; if this fails, position and size stay at
            // their defaults and Primary stays unset.
            if (Win32.EnumDisplaySettingsEx(m.GdiName, Win32.ENUM_CURRENT_SETTINGS, ref dm, 0))
            {
                m.X = dm.dmPositionX;
                m.Y = dm.dmPositionY;
                m.Width = dm.dmPelsWidth;
                m.Height = dm.dmPelsHeight;
                // The integer GDI frequency replaces Hz only when DisplayConfig gave no rate,
                // while WindowsHz always keeps it for Snapshot.
                if (m.Hz <= 0) m.Hz = dm.dmDisplayFrequency;
                m.WindowsHz = (int)dm.dmDisplayFrequency;
                // Primary is inferred from the position alone: a screen at 0,0 counts as primary.
                m.Primary = (m.X == 0 && m.Y == 0);
            }

            m.Modes = ListModes(m.GdiName);
            m.Edid = ReadEdid(m.Id);

            // EDID name wins over "Generic Monitor".
            if (m.Edid is { Valid: true, Name.Length: > 0 } &&
                (m.Name == "Monitor" || m.Name.StartsWith("Generic", StringComparison.OrdinalIgnoreCase)))
                m.Name = m.Edid.Name;

            // Internal panel with no EDID name = the notebook screen.
            if (m.Connection == ConnectionType.Interna && m.Name == "Monitor")
                m.Name = "Tela do notebook";
            result.Add(m);
        }
        // Sorted left to right, then top to bottom, so callers see screens in desktop order.
        return result.OrderBy(x => x.X).ThenBy(x => x.Y).ToList();
    }

    // Friendly adapter name for a DisplayConfig adapter path, matched against
    // the device ids reported by EnumDisplayDevices.
    static string AdapterFriendly(string adapterDevicePath, Dictionary<string, string> names)
    {
        foreach (var a in names)
        {
            // Takes the second backslash-separated segment of the device id, e.g. "PCI\A&B\C"
            // gives "A&B", and looks for it in the adapter path; a key with no backslash falls
            // back to the whole key.
            string vp = a.Key.Split('\\').Skip(1).FirstOrDefault() ?? a.Key;
            if (!string.IsNullOrEmpty(vp) && adapterDevicePath.Contains(vp.Replace('\\', '#'), StringComparison.OrdinalIgnoreCase))
                return a.Value;
        }
        // Intel adapter without a device-id match: vendor-code fallback.
        if (adapterDevicePath.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase))
            return names.Values.FirstOrDefault(v => v.Contains("Intel", StringComparison.OrdinalIgnoreCase)) ?? "Intel";
        if (adapterDevicePath.Contains("VID_17E9", StringComparison.OrdinalIgnoreCase))
            return "DisplayLink";
        // Empty when neither an id nor a vendor code matches.
        return "";
    }

    /// <summary>Modos suportados pela tela; duplicatas de taxa somem e já vêm «landscape».</summary>
    public List<DisplayMode> ListModes(string gdiName)
    {
        // Entries that compare equal under DisplayMode's equality collapse into one, so the same
        // size, rate and depth reported more than once appears once.
        var set = new HashSet<DisplayMode>();
        var dm = Win32.DEVMODE.Fill();
        // Mode indexes are walked until EnumDisplaySettingsEx returns false after the last one;
        // the 5000 check caps the loop.
        for (int i = 0; Win32.EnumDisplaySettingsEx(gdiName, i, ref dm, 0); i++)
        {
            // Frequencies 0 and 1 stand for the hardware default in DEVMODE, so they are skipped
            // along with empty sizes.
            if (dm.dmPelsWidth > 0 && dm.dmPelsHeight > 0 && dm.dmDisplayFrequency > 1)
            {
                var (w, h) = ConnRules.Landscape(dm.dmPelsWidth, dm.dmPelsHeight);
                set.Add(new DisplayMode(w, h, (int)dm.dmDisplayFrequency, (int)dm.dmBitsPerPel));
            }
            if (i > 5000) break;
        }
        return set.ToList();
    }

    public List<AdapterInfo> GetAdapters()
    {
        var result = new List<AdapterInfo>();
        var seen = new HashSet<string>();
        // cb must be set before each call; the struct is rebuilt every pass so no field from the
        // previous device carries over.
        var d = new Win32.DISPLAY_DEVICE(); d.cb = Marshal.SizeOf<Win32.DISPLAY_DEVICE>();
        uint i = 0;
        while (Win32.EnumDisplayDevices(null, i, ref d, 0))
        {
            // EnumDisplayDevices with a null device lists outputs, so one adapter can show up
            // several times; mirroring drivers are dropped and identical name|id pairs are added
            // once.
            if ((d.StateFlags & Win32.DISPLAY_DEVICE_MIRRORING_DRIVER) == 0 && seen.Add(d.DeviceString + "|" + d.DeviceID))
                result.Add(new AdapterInfo { Name = d.DeviceString, DeviceId = d.DeviceID });
            d = new Win32.DISPLAY_DEVICE(); d.cb = Marshal.SizeOf<Win32.DISPLAY_DEVICE>();
            i++;
        }
        // Outputs are then collapsed by name, keeping the first device id seen for each name.
        var list = result.GroupBy(a => a.Name).Select(g => g.First()).ToList();
        foreach (var a in list)
        {
            var drv = DriverOf(a.Name);
            a.DriverVersion = drv.Version;
            a.DriverDate = drv.Date;
        }
        return list;
    }

    // Driver version/date from the registry (display class), keyed
    // DriverDesc == adapter name.
    static readonly Dictionary<string, (string? Version, DateTime? Date, DateTime At)> _drivers = new();

    // Cached for 60 s so repeated reads don't walk the registry each time.
    static (string? Version, DateTime? Date) DriverOf(string name)
    {
        // The lock is released during the registry read, so two threads can both miss and both
        // read; the later write replaces the earlier entry.
        lock (_drivers)
            if (_drivers.TryGetValue(name, out var c) && (DateTime.UtcNow - c.At).TotalSeconds < 60)
                return (c.Version, c.Date);
        var r = ReadDriver(name);
        lock (_drivers) _drivers[name] = (r.Version, r.Date, DateTime.UtcNow);
        return r;
    }

    static (string? Version, DateTime? Date) ReadDriver(string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // A missing class key gives (null, null) like a missing adapter.
            if (k == null) return (null, null);
            foreach (var sub in k.GetSubKeyNames())
            {
                // Only subkeys made of exactly four digits are scanned; any other subkey is
                // skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                using var sk = k.OpenSubKey(sub);
                // The first subkey whose DriverDesc equals the adapter name, ignoring case,
                // supplies the result; later matches are not seen.
                if (sk?.GetValue("DriverDesc") is not string desc || !desc.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                var ver = sk.GetValue("DriverVersion") as string;
                DateTime? date = null;
                // DriverDate is parsed as month-day-year with the invariant culture, with or
                // without leading zeros; any other shape leaves the date null while the version is
                // still returned.
                if (sk.GetValue("DriverDate") is string ds && DateTime.TryParseExact(ds, new[] { "M-d-yyyy", "MM-dd-yyyy" },
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    date = d;
                return (ver, date);
            }
        }
        catch { }
        return (null, null);
    }

    /// <summary>
    /// Returns the raw EDID bytes, or null when the path maps to no key, the key or value is
    /// missing, or the read throws (which is logged).
    /// </summary>
    public byte[]? ReadEdidBytes(string devicePath)
    {
        try
        {
            var root = EdidParser.RegistryKeyPath(devicePath);
            if (root == null) return null;
            using var k = Registry.LocalMachine.OpenSubKey(root);
            return k?.GetValue("EDID") as byte[];
        }
        catch (Exception ex) { _log.Error("Leitura do EDID", ex); return null; }
    }

    /// <summary>
    /// Same registry lookup as ReadEdidBytes, but the bytes go through EdidParser.Parse; a missing
    /// value or an exception gives null.
    /// </summary>
    EdidInfo? ReadEdid(string devicePath)
    {
        try
        {
            var root = EdidParser.RegistryKeyPath(devicePath);
            if (root == null) return null;
            using var k = Registry.LocalMachine.OpenSubKey(root);
            if (k?.GetValue("EDID") is byte[] bytes)
                return EdidParser.Parse(bytes);
        }
        catch (Exception ex) { _log.Error("Leitura do EDID", ex); }
        return null;
    }

    // ---- snapshot / aplicação ---------------------------------------------

    public List<MonitorPlacement> Snapshot()
        => GetMonitors().Select(m => new MonitorPlacement
        {
            MonitorId = m.Id, Name = m.Name, X = m.X, Y = m.Y,
            Width = m.Width, Height = m.Height,
            // Windows' integer rate first; the DisplayConfig rate as fallback.
            Hz = m.WindowsHz > 1 ? m.WindowsHz : (int)Math.Round(m.Hz),
            Rotation = m.Rotation, Primary = m.Primary
        }).ToList();

    /// <summary>
    /// Aplica a disposição gravada.
    /// Monitores do perfil que não estão ligados agora são ignorados em silêncio.
    /// Retorna null no sucesso, ou o motivo da falha.
    /// </summary>
    public string? Apply(IReadOnlyList<MonitorPlacement> wanted)
    {
        // A fresh reading, so placements are matched by Id against the monitors connected right
        // now.
        var monitors = GetMonitors();
        var plan = new List<(MonitorInfo mon, Win32.DEVMODE dm, bool primary)>();
        // Placements whose monitor is not connected are dropped here, before any repair.
        var fixedLayout = wanted.Where(w => monitors.Any(m => m.Id == w.MonitorId)).ToList();
        // Exactly one primary, anchored at the origin; repair both before applying.
        if (fixedLayout.Count > 0)
        {
            // A repair is needed when no placement or several are primary, or the single primary
            // is away from 0,0; First only runs when the count is exactly one, thanks to the
            // short-circuit.
            bool needFix = fixedLayout.Count(x => x.Primary) != 1
                || (fixedLayout.First(x => x.Primary) is { X: not 0 } or { Y: not 0 });
            if (needFix)
            {
                // The repair works on copies, so the caller's placements are not changed by the
                // Primary reassignment or by Normalize.
                var fixedCopy = fixedLayout
                    .Select(x => new MonitorPlacement { MonitorId = x.MonitorId, Name = x.Name, X = x.X, Y = x.Y, Width = x.Width, Height = x.Height, Hz = x.Hz, Rotation = x.Rotation, Primary = x.Primary })
                    .ToList();
                if (fixedCopy.Count(x => x.Primary) != 1)
                {
                    // With no primary the first placement becomes primary; with several, the first
                    // one marked keeps it and the rest are cleared.
                    var prim = fixedCopy.FirstOrDefault(x => x.Primary) ?? fixedCopy[0];
                    foreach (var x in fixedCopy) x.Primary = ReferenceEquals(x, prim);
                }
                fixedLayout = DisplayLayout.Normalize(fixedCopy);
            }
        }
        foreach (var w in fixedLayout)
        {
            var m = monitors.First(x => x.Id == w.MonitorId);
            // For 90 or 270 degrees the size is also tried swapped: a 1080 × 1920 placement at 90
            // is checked as 1920 × 1080, then as given, and either match is accepted.
            int pelsW = w.Rotation is 90 or 270 ? w.Height : w.Width;
            int pelsH = w.Rotation is 90 or 270 ? w.Width : w.Height;
            if (!ModeCatalog.Supports(m, pelsW, pelsH, w.Hz)
                && !ModeCatalog.Supports(m, w.Width, w.Height, w.Hz))
                return $"O modo {w.Width} × {w.Height} a {w.Hz} Hz não é aceito pelo Windows para \"{m.Name}\". Nada foi alterado.";

            var dm = Win32.DEVMODE.Fill();
            // Starting from the current DEVMODE keeps every member not named in dmFields below at
            // its live value.
            if (!Win32.EnumDisplaySettingsEx(m.GdiName, Win32.ENUM_CURRENT_SETTINGS, ref dm, 0))
                return $"Não consegui ler a configuração atual de \"{m.Name}\".";
            dm.dmPelsWidth = w.Width;
            dm.dmPelsHeight = w.Height;
            dm.dmDisplayFrequency = w.Hz;
            dm.dmDisplayOrientation = w.Rotation switch { 90 => Win32.DMDO_90, 180 => Win32.DMDO_180, 270 => Win32.DMDO_270, _ => Win32.DMDO_DEFAULT };
            dm.dmPositionX = w.X;
            dm.dmPositionY = w.Y;
            // dmFields tells the driver which members to honour; the width and height written are
            // the placement's values as given, not the swapped ones.
            dm.dmFields = Win32.DM_PELSWIDTH | Win32.DM_PELSHEIGHT | Win32.DM_DISPLAYFREQUENCY
                        | Win32.DM_POSITION | Win32.DM_DISPLAYORIENTATION;
            plan.Add((m, dm, w.Primary));
        }
        // Every failure above returns early, so an empty plan only happens when no placement
        // matched a connected monitor.
        if (plan.Count == 0)
            return "Nenhum dos monitores deste perfil está ligado agora.";

        // Valida tudo antes de tocar no display.
        foreach (var (m, dm, _) in plan)
        {
            // CDS_TEST asks the driver whether the mode would work without changing anything;
            // probe is a copy because the call takes the struct by ref.
            var probe = dm;
            int rc = Win32.ChangeDisplaySettingsEx(m.GdiName, ref probe, IntPtr.Zero,
                                                   Win32.CDS_TEST, IntPtr.Zero);
            if (rc != Win32.DISP_CHANGE_SUCCESSFUL)
                return $"O driver recusou {dm.dmPelsWidth} × {dm.dmPelsHeight} a {dm.dmDisplayFrequency} Hz em \"{m.Name}\" (código {rc}). Nada foi alterado.";
        }

        // Grava cada tela sem aplicar ainda, a primária primeiro, guardando o que
        // estava no registro para desfazer se alguma for recusada.
        var applied = new List<(string gdiName, Win32.DEVMODE prev, bool wasPrimary)>();
        // Descending order on the bool puts the primary first; with CDS_NORESET each call only
        // writes the registry, and nothing changes on screen until the final commit.
        foreach (var (m, dm, primary) in plan.OrderByDescending(p => p.primary))
        {
            var prevDm = Win32.DEVMODE.Fill();
            // The stored registry values are what a rollback restores; if this read fails the
            // screen is not recorded and cannot be restored. wasPrimary comes from the live
            // reading, not from the plan.
            if (Win32.EnumDisplaySettingsEx(m.GdiName, Win32.ENUM_REGISTRY_SETTINGS, ref prevDm, 0))
            {
                prevDm.dmFields = Win32.DM_PELSWIDTH | Win32.DM_PELSHEIGHT | Win32.DM_DISPLAYFREQUENCY
                                | Win32.DM_POSITION | Win32.DM_DISPLAYORIENTATION;
                applied.Add((m.GdiName, prevDm, m.Primary));
            }
            var t = dm;
            int rc = Win32.ChangeDisplaySettingsEx(m.GdiName, ref t, IntPtr.Zero,
                Win32.CDS_UPDATEREGISTRY | Win32.CDS_NORESET | (primary ? Win32.CDS_SET_PRIMARY : 0), IntPtr.Zero);
            // DISP_CHANGE_RESTART counts as staged, like success.
            if (rc != Win32.DISP_CHANGE_SUCCESSFUL && rc != Win32.DISP_CHANGE_RESTART)
            {
                _log.Error($"Gravar modo em {m.Name}: {rc}");
                // The failing screen was recorded before its write, so when it is last in the list
                // Take drops it: with three screens failing on the third, only the first two are
                // restored.
                foreach (var (gdi, prev, pr) in applied.Take(applied.Count
                    - (applied.LastOrDefault().gdiName == m.GdiName ? 1 : 0)))
                {
                    var undo = prev;
                    Win32.ChangeDisplaySettingsEx(gdi, ref undo, IntPtr.Zero,
                        Win32.CDS_UPDATEREGISTRY | Win32.CDS_NORESET | (pr ? Win32.CDS_SET_PRIMARY : 0), IntPtr.Zero);
                }
                // A null device and a null DEVMODE commit the registry state to the hardware, here
                // the restored values.
                Win32.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
                return $"Falha ao preparar \"{m.Name}\" (código {rc}). Nada foi alterado.";
            }
        }
        // This single call applies every staged screen at once; zero means success.
        var r = Win32.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
        _log.Info($"Configuração aplicada em {plan.Count} tela(s), resultado {r}");
        if (r != 0)
        {
            // The refused layout is still in the registry; every screen written gets its
            // previous values back, so a later apply or a reboot does not pick it up.
            foreach (var (gdi, prev, pr) in applied)
            {
                var undo = prev;
                Win32.ChangeDisplaySettingsEx(gdi, ref undo, IntPtr.Zero,
                    Win32.CDS_UPDATEREGISTRY | Win32.CDS_NORESET | (pr ? Win32.CDS_SET_PRIMARY : 0), IntPtr.Zero);
            }
            // Commits the restored values so the hardware follows the registry again.
            Win32.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
        }
        return r == 0 ? null : $"O Windows não conseguiu aplicar (código {r}).";
    }

    /// Compara o que o Windows reporta agora contra o que foi pedido.
    /// Monitores pedidos que não estão ligados agora são ignorados.
    public List<string> Verify(IReadOnlyList<MonitorPlacement> wanted)
    {
        // Only size and rate are checked; position, rotation and primary are not compared.
        var now = GetMonitors();
        var issues = new List<string>();
        foreach (var w in wanted)
        {
            var m = now.FirstOrDefault(x => x.Id == w.MonitorId);
            if (m == null) continue;
            // Width and Height come from the current GDI settings and are compared with the values
            // Apply wrote unchanged into the DEVMODE.
            if (m.Width != w.Width || m.Height != w.Height)
                issues.Add($"{m.Name}: pedi {w.Width} × {w.Height}, o Windows está em {m.Width} × {m.Height}.");
            // m.Hz keeps the fractional DisplayConfig rate, so a 1.5 Hz tolerance is used: 60
            // requested against 59.94 reported passes, while 60 against 75 is reported.
            if (Math.Abs(m.Hz - w.Hz) > 1.5)
                issues.Add($"{m.Name}: pedi {w.Hz} Hz, o Windows reporta {m.Hz:0.##} Hz.");
        }
        return issues;
    }
}
