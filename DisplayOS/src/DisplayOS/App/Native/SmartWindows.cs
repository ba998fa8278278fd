using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using DisplayOS.Core;
using OblaLin;

namespace DisplayOS.App.Native;

/// <summary>
/// Janelas inteligentes: quando uma tela é ligada ou desligada, leva as janelas dos programas que
/// têm regra para a tela e o modo da regra, e avisa o Assistente de conexão das telas novas. As
/// mudanças de tela feitas pelo próprio DisplayOS não contam (BeginApply/EndApply).
/// </summary>
internal sealed class SmartWindows
{
    public static readonly HashSet<string> Commands = new() { "smartWindows", "smartRuleSet", "smartRuleDelete" };

    /// <summary>How many of the app's own screen changes are under way; they nest and overlap.</summary>
    private static int _applying;
    private static SmartWindows? _current;

    private readonly AppCore _core;
    private readonly MainForm _shell;
    /// <summary>Windows sends a burst of WM_DISPLAYCHANGE per change; the check runs once it settles.</summary>
    private readonly System.Windows.Forms.Timer _settle = new() { Interval = 1500 };
    private string? _baseline;

    public SmartWindows(AppCore core, MainForm shell)
    {
        _core = core;
        _shell = shell;
        _settle.Tick += (_, _) => { _settle.Stop(); Settled(); };
    }

    public static void BeginApply() => Interlocked.Increment(ref _applying);

    public static void EndApply()
    {
        // Once the last of the app's own changes ends, its screens are the new normal.
        if (Interlocked.Decrement(ref _applying) == 0) _current?.TakeBaseline();
    }

    public void Start()
    {
        _current = this;
        TakeBaseline();
    }

    public void DisplaysChanged()
    {
        _settle.Stop();
        _settle.Start();
    }

    private void TakeBaseline()
    {
        try { _baseline = ConnRules.Signature(_core.Displays.GetMonitors()).Ids; }
        catch (Exception ex) { _core.Log.Error("Janelas inteligentes: ler as telas", ex); }
    }

    private async void Settled()
    {
        try
        {
            if (Volatile.Read(ref _applying) > 0) return;
            var (ids, names) = ConnRules.Signature(_core.Displays.GetMonitors());
            if (ids == _baseline) return;
            var before = (_baseline ?? "").Split('|');
            _baseline = ids;
            if (ids.Split('|').Any(id => id.Length > 0 && !before.Contains(id)))
                await _shell.Conn.OnNewScreens(ids, names);
            var moved = PlaceByRules(_core.Displays.GetMonitors());
            if (moved > 0) _core.Log.Info($"Janelas inteligentes: {moved} janela(s) levada(s) pela regra");
        }
        catch (Exception ex) { _core.Log.Error("Janelas inteligentes", ex); }
    }

    /// <summary>Leva cada janela aberta de um programa com regra para a tela e o modo da regra.</summary>
    public int PlaceByRules(IReadOnlyList<MonitorInfo> monitors)
    {
        var rules = _core.Settings.WindowRules;
        // Mirrored screens share one picture: moving windows between them means nothing.
        if (rules.Count == 0 || ConnRules.HasDuplicates(monitors)) return 0;
        var areas = _core.Windows.Areas(monitors);
        var moved = 0;
        foreach (var w in _core.Windows.OpenWindows())
        {
            var rule = ConnRules.RuleFor(rules, w.Process);
            var to = rule == null ? null : areas.FirstOrDefault(a => a.MonitorId == rule.MonitorId);
            if (rule == null || to == null || Win32.IsIconic(w.Handle)) continue;
            var from = AreaOf(w.Handle, areas) ?? to;
            var sizable = (Win32.GetWindowLongPtr(w.Handle, Win32.GWL_STYLE).ToInt64() & Win32.WS_THICKFRAME) != 0;
            var mode = ConnRules.EffectiveMode(rule.Mode, sizable);
            if (from == to && mode == "manter") continue;
            Win32.GetWindowRect(w.Handle, out var r);
            var rc = new Box(r.Left, r.Top, r.Right, r.Bottom);
            // The visible frame excludes the invisible resize borders of Windows 10 and 11.
            var vis = Win32.DwmGetWindowAttribute(w.Handle, Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out Win32.RECT v, Marshal.SizeOf<Win32.RECT>()) == 0
                ? new Box(v.Left, v.Top, v.Right, v.Bottom)
                : rc;
            var box = ConnRules.PlaceWindow(rc, vis, from.Work, to.Work, mode == "cheia" ? "manter" : mode, 1.0);
            if (Win32.IsZoomed(w.Handle)) Win32.ShowWindow(w.Handle, Win32.SW_RESTORE);
            if (!Win32.SetWindowPos(w.Handle, 0, box.Left, box.Top, box.Width, box.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE)) continue;
            if (mode == "cheia") Win32.ShowWindow(w.Handle, Win32.SW_MAXIMIZE);
            moved++;
        }
        return moved;
    }

    private static WindowService.ScreenArea? AreaOf(nint window, List<WindowService.ScreenArea> areas)
    {
        var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>(), szDevice = "" };
        var hm = Win32.MonitorFromWindow(window, Win32.MONITOR_DEFAULTTONEAREST);
        return Win32.GetMonitorInfo(hm, ref info)
            ? areas.FirstOrDefault(a => string.Equals(a.GdiName, info.szDevice, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    // ---------------- bridge ----------------

    public Task<object?> Handle(string cmd, JsonObject args)
    {
        var rules = _core.Settings.WindowRules;
        var process = (args["process"]?.GetValue<string>() ?? "").Trim();
        switch (cmd)
        {
            case "smartRuleSet":
            {
                var id = args["monitorId"]?.GetValue<string>() ?? "";
                var mon = _core.Displays.GetMonitors().FirstOrDefault(m => m.Id == id)
                          ?? throw new InvalidOperationException("Essa tela não está mais ligada. Atualize a página.");
                if (process.Length == 0) throw new InvalidOperationException("Escolha o programa.");
                rules.RemoveAll(r => string.Equals(r.Process, process, StringComparison.OrdinalIgnoreCase));
                rules.Add(new WindowRule
                {
                    Process = process,
                    MonitorId = mon.Id,
                    MonitorName = mon.Name,
                    // An unknown mode is stored as "manter", the one EffectiveMode falls back to.
                    Mode = ConnRules.EffectiveMode(args["mode"]?.GetValue<string>() ?? "", true)
                });
                _core.SaveSettings();
                break;
            }
            case "smartRuleDelete":
                rules.RemoveAll(r => string.Equals(r.Process, process, StringComparison.OrdinalIgnoreCase));
                _core.SaveSettings();
                break;
            case "smartWindows":
                break;
            default:
                throw new InvalidOperationException("Pedido desconhecido: " + cmd);
        }
        return Task.FromResult<object?>(State());
    }

    private object State()
    {
        var mons = _core.Displays.GetMonitors();
        return new
        {
            modes = ConnRules.WindowModes,
            monitors = mons.Select(m => new { id = m.Id, name = m.Name }),
            rules = _core.Settings.WindowRules.Select(r => new
            {
                process = r.Process,
                monitorId = r.MonitorId,
                monitorName = r.MonitorName,
                mode = r.Mode,
                connected = mons.Any(m => m.Id == r.MonitorId)
            }),
            windows = _core.Windows.OpenWindows()
                .GroupBy(w => w.Process, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0)
                .Select(g => new { process = g.Key, title = g.First().Title })
        };
    }
}
