/*
 * Checks the connected monitors and repairs what it can through Windows display configuration
 * calls, driven by the bridge commands in Handle and by OnNewScreens when screens are plugged in.
 * Check gathers the monitors and their DPI scales and passes them to ConnRules.Detect. FixAll
 * first extends mirrored screens with SetDisplayConfig, asks the user through the core's
 * confirmer, and restores the saved topology if the change is not kept; it then plans resolution
 * and refresh fixes and applies them through AppCore. Layout puts a PickForm on each screen to
 * collect the left-to-right order and the upright screens, then applies a planned layout. The
 * _running flag, together with the shell and core busy checks, keeps these operations from
 * overlapping, and _lastOk carries the outcome of the last run back to Handle.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using DisplayOS.Core;
using DisplayOS.Core.Telas;
using OblaLin;

namespace DisplayOS.App.Native;

/// <summary>The connection assistant: checks the connected screens and fixes what it can on its own
/// (extends mirrored screens, corrects resolution and refresh rate) and sets their position and order.
/// Each change waits for the user to keep it or is turned back. One operation at a time.</summary>
internal sealed class ConnectionAssistant
{
    /// <summary>
    /// Command names that Handle accepts; any other name that reaches Handle throws.
    /// </summary>
    public static readonly HashSet<string> Commands = new() { "connCheck", "connFix", "connLayout", "connSet" };
    private readonly AppCore _core;
    private readonly MainForm _shell;
    /// <summary>
    /// Set for the whole of FixAll or Layout and cleared in their finally blocks, so a second
    /// request made while one is running is turned away.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Outcome of the most recent FixAll or Layout, which Handle reads right after awaiting one of
    /// them to fill the ok field. It starts true, and each run resets it to true before doing any
    /// work.
    /// </summary>
    private bool _lastOk = true;

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    /// <summary>
    /// Overload called with zero counts and null pointers, so Windows builds the topology on its
    /// own from the flags alone.
    /// </summary>
    [DllImport("user32.dll")] private static extern int SetDisplayConfig(uint numPaths, nint paths, uint numModes, nint modes, uint flags);
    /// <summary>
    /// Overload that passes the arrays read by Topology back to Windows to restore a saved layout.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPaths,
        [In] Win32.DISPLAYCONFIG_PATH_INFO[]? paths, uint numModes,
        [In] Win32.DISPLAYCONFIG_MODE_INFO[]? modes, uint flags);
    private const uint SDC_TOPOLOGY_CLONE = 0x0000_0002;
    private const uint SDC_TOPOLOGY_EXTEND = 0x0000_0004;
    private const uint SDC_APPLY = 0x0000_0080;
    private const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x0000_0020;
    private const uint SDC_SAVE_TO_DATABASE = 0x0000_0200;
    private const uint SDC_ALLOW_CHANGES = 0x0000_0400;

    public ConnectionAssistant(AppCore core, MainForm shell) { _core = core; _shell = shell; }

    // ---------------- check ----------------

    public List<ConnIssue> Check()
    {
        // Each monitor's scale is stored under its Id but looked up by its GDI device name; a
        // screen that cannot be found gets 1.0 from Scale.
        var mons = _core.Displays.GetMonitors();
        var scales = new Dictionary<string, double>();
        foreach (var m in mons) scales[m.Id] = Scale(m.GdiName);
        return ConnRules.Detect(mons, scales);
    }

    /// <summary>Waits up to eight seconds until no two screens share a device name, i.e. none is mirrored.</summary>
    private async Task<bool> WaitNoDuplicates()
    {
        // Windows takes a moment to bring the screens back after a topology change.
        for (var i = 0; i < 16; i++)
        {
            // Sixteen passes of 500 ms give the eight-second limit. An empty monitor list never
            // counts as success.
            await Task.Delay(500);
            var mons = _core.Displays.GetMonitors();
            if (mons.Count > 0 && mons.GroupBy(x => x.GdiName, StringComparer.OrdinalIgnoreCase).All(g => g.Count() == 1))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the active paths and modes, trimmed to the counts Windows wrote. It returns null
    /// after any other error code, after an exception, or after five buffer-size failures in a row.
    /// </summary>
    private static (Win32.DISPLAYCONFIG_PATH_INFO[] paths, Win32.DISPLAYCONFIG_MODE_INFO[] modes)? Topology()
    {
        try // the screens may change while Windows reads the layout, so read it again until it sits still
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // The sizes are read again on every attempt, because a layout change between the
                // size query and the query itself makes the old sizes wrong.
                if (Win32.GetDisplayConfigBufferSizes(2 /* QDC_ONLY_ACTIVE_PATHS */, out uint n, out uint m) != 0) return null;
                var paths = new Win32.DISPLAYCONFIG_PATH_INFO[n];
                var modes = new Win32.DISPLAYCONFIG_MODE_INFO[m];
                var code = Win32.QueryDisplayConfig(2 /* QDC_ONLY_ACTIVE_PATHS */, ref n, paths, ref m, modes, 0);
                if (code == 0)
                {
                    // QueryDisplayConfig can fill fewer entries than the buffers hold; resizing
                    // keeps only the filled entries, so they can be passed straight back to
                    // SetDisplayConfig.
                    Array.Resize(ref paths, (int)n);
                    Array.Resize(ref modes, (int)m);
                    return (paths, modes);
                }
                if (code != 122) return null; // ERROR_INSUFFICIENT_BUFFER: the layout changed, read again
            }
        }
        catch { }
        return null;
    }

    // ---------------- fix (one click) ----------------

    public async Task<List<string>> FixAll(string reason)
    {
        // Each entry is one message for the user; callers join them with " · ".
        var done = new List<string>();
        // A second call while one is running returns a message instead of throwing, unlike Layout.
        if (_running) { done.Add("O Assistente já está arrumando as telas."); return done; }
        if (_shell.Busy || _core.ApplyPending)
            throw new InvalidOperationException("Tem outra mudança de tela em andamento. Espere terminar.");
        // BeginApply here is paired with EndApply in the finally block, which runs on every exit
        // path, including the early returns.
        _running = true; _lastOk = true; SmartWindows.BeginApply();
        try
        {
            var issues = Check();

            // Mirrored screens are handled first, because Check runs again after extending and the
            // mode fixes then use that fresh list.
            if (issues.Any(i => i.Kind == "duplicadas"))
            {
                // Claims the core's apply slot so that no other display change starts while the
                // user decides. ExitApply in the finally block releases it, even on an early
                // return.
                if (!_core.TryEnterApply())
                    { done.Add("Tem outra mudança de tela esperando confirmação. Responda ela primeiro."); return done; }
                try
                {
                    // Keep the current layout so it can be put back if the user doesn't keep the change, then extend.
                    var before = Topology();
                    // Extending with no supplied configuration lets Windows choose the new layout.
                    // A nonzero result is reported with its code, and nothing else is changed.
                    var code = SetDisplayConfig(0, 0, 0, 0, SDC_APPLY | SDC_TOPOLOGY_EXTEND);
                    if (code != 0) { done.Add($"O Windows não deixou estender as telas (código {code})."); return done; }

                    await WaitNoDuplicates(); // let Windows finish separating the screens before asking

                    // A false answer from the confirmer means the extension was not kept, and the
                    // previous layout is put back.
                    if (!await _core.Confirmer.Invoke(_core.Settings.RevertSeconds,
                        new List<string> { "Telas estendidas: cada uma com a sua imagem." }, reason))
                    {
                        // With a saved topology, the exact previous paths and modes are reapplied
                        // and saved to the database. When Topology returned null, the fallback is
                        // a plain clone topology, which brings mirroring back but not necessarily
                        // the exact earlier arrangement.
                        var undo = before != null
                            ? SetDisplayConfig((uint)before.Value.paths.Length, before.Value.paths, (uint)before.Value.modes.Length,
                                before.Value.modes, SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_SAVE_TO_DATABASE | SDC_ALLOW_CHANGES)
                            : SetDisplayConfig(0, 0, 0, 0, SDC_APPLY | SDC_TOPOLOGY_CLONE);
                        done.Add(undo == 0 ? "As telas voltaram como estavam, como você escolheu." : $"Não consegui voltar sozinho (código {undo}). Aperte Windows + P e escolha Duplicar.");
                        // Here _lastOk reflects only whether the undo worked.
                        _lastOk = undo == 0; return done;
                    }
                    done.Add("Telas estendidas: cada uma com a sua imagem.");
                }
                finally { _core.ExitApply(); }
                // Runs after the apply slot has been released. If the screens still share device
                // names after eight seconds, the mode fixes are skipped and the user is asked to
                // try again.
                if (!await WaitNoDuplicates())
                {
                    done.Add("O Windows ainda está terminando de estender as telas. Toque em Arrumar tudo de novo em alguns segundos.");
                    return done;
                }
                // Issues are computed again, because extending changes which monitors are active
                // and what modes they use.
                issues = Check();
            }

            // Only resolution and refresh-rate issues are applied here; any other kind that Detect
            // reports is left as it is.
            var mod = issues.Where(i => i.Kind is "resolucao" or "frequencia").ToList();
            if (mod.Count > 0)
            {
                // PlanModes takes the current snapshot, the monitors and the ids to fix, and
                // returns a plan plus one line per change. If it returns no lines, nothing is
                // applied.
                var (plan, lines) = ConnRules.PlanModes(_core.Displays.Snapshot(), _core.Displays.GetMonitors(), mod.Select(i => i.MonitorId));
                if (lines.Count > 0)
                {
                    // On failure, the core's last error (or a generic "reverted" message) takes
                    // the place of the change lines, and the run is marked not ok.
                    if (await _core.ApplyDisplaysAsync(plan, reason, null))
                        done.AddRange(lines);
                    else
                    {
                        done.Add(_core.LastApplyError ?? "As telas voltaram para a configuração anterior.");
                        _lastOk = false;
                    }
                }
            }

            // The list is empty here only when nothing was extended, undone or applied.
            if (done.Count == 0) done.Add("Nada para arrumar sozinho: as telas já estão no melhor que a ligação permite.");
            return done;
        }
        finally { _running = false; SmartWindows.EndApply(); }
    }

    // ---------------- position and order ----------------

    public async Task<string> Layout()
    {
        // Unlike FixAll, a busy state throws here, so the bridge reports it as an error.
        if (_running || _shell.Busy || _core.ApplyPending)
            throw new InvalidOperationException("Tem outra mudança de tela em andamento. Espere terminar.");
        var mons = _core.Displays.GetMonitors();
        if (mons.Count == 0) throw new InvalidOperationException("O Windows não informou as telas agora. Tente de novo.");
        // Order and standing are tracked by GDI name, so mirrored screens sharing a name would
        // collide; the user must extend them first.
        if (mons.GroupBy(m => m.GdiName, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Há telas duplicadas. Toque primeiro em Arrumar tudo para estender as telas, depois em Em pé e ordem.");
        _running = true; _lastOk = true; SmartWindows.BeginApply();
        try
        {
            var anchors = await PickOnScreens(mons);
            // A null result means Esc, the cancel button, a display change or the two-minute
            // limit. Nothing has been applied at this point.
            if (anchors == null) return "Cancelado. Nada foi mudado.";
            var (order, standing, asked) = anchors.Value;

            var (plan, lines) = ConnRules.PlanLayout(_core.Displays.Snapshot(), mons, order, standing, asked);
            if (!await _core.ApplyDisplaysAsync(plan, "Assistente: posição e ordem das telas", null))
            { _lastOk = false; return _core.LastApplyError ?? "As telas voltaram para a configuração anterior."; }

            // The tip about an upside-down upright screen is added only when at least one screen
            // ended up marked as upright.
            var flip = standing.Count > 0 ? " Se a tela em pé ficou de cabeça para baixo, em Monitores escolha \"Em pé, invertida\"." : "";
            return "Pronto: " + string.Join("; ", lines) + "." + flip;
        }
        finally { _running = false; SmartWindows.EndApply(); }
    }

    /// <summary>Shows a form on each screen; the user clicks the screens from left to right to give their order
    /// and marks upright screens with the standing button. Clicking a numbered screen again clears its number
    /// and the later ones. Esc, a display change or two minutes: cancel.</summary>
    private Task<(List<string> order, HashSet<string> standing, HashSet<string> asked)?> PickOnScreens(List<MonitorInfo> mons)
    {
        // The task completes only through done, or with an exception when no form could be opened.
        var tcs = new TaskCompletionSource<(List<string>, HashSet<string>, HashSet<string>)?>();
        var order = new List<string>();
        var standing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var forms = new Dictionary<string, PickForm>(StringComparer.OrdinalIgnoreCase);
        // Created once the last screen gets its number. It delays completion by 1.4 seconds so the
        // final number stays visible, and it is stopped when a number is cleared.
        System.Windows.Forms.Timer? finishTimer = null;
        var limit = new System.Windows.Forms.Timer { Interval = 120_000 };
        EventHandler? changed = null;
        // The first result wins; later calls return at once, so a cancel, a timer tick or a
        // display event arriving afterwards changes nothing. Before completing the task, it stops
        // both timers, unhooks the display event and closes every form, ignoring any close that
        // throws.
        Action<(List<string>, HashSet<string>, HashSet<string>)?> done = r =>
        {
            if (tcs.Task.IsCompleted) return;
            limit.Stop(); finishTimer?.Stop();
            if (changed != null) Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= changed;
            foreach (var f in forms.Values.ToList()) { try { f.Close(); } catch { } }
            tcs.TrySetResult(r);
        };
        int n = 0;
        foreach (var m in mons)
        {
            // A monitor with no matching Windows Forms screen gets no form, so forms.Count can be
            // lower than mons.Count, and completion waits only for the screens that have a form.
            var scr = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, m.GdiName, StringComparison.OrdinalIgnoreCase));
            if (scr == null) continue;
            var gdi = m.GdiName;
            // n advances only for screens that get a form, so the letters run A, B, C with no
            // gaps.
            var letter = ((char)('A' + n++)).ToString();
            var f = new PickForm(letter, m.Name, scr, mons.Count, m.Vertical);
            // asked lists every screen that got a form. standing starts with the screens Windows
            // already reports as vertical, which matches each form's initial toggle.
            asked.Add(gdi);
            if (m.Vertical) standing.Add(gdi);
            f.Picked += () =>
            {
                // Example: order is [A, B, C] and B is clicked again. i is 1, so B and C show
                // their letters again and order becomes [A].
                int i = order.IndexOf(gdi);
                if (i >= 0)
                {
                    // A screen that already has a number: clear it and every number given after it.
                    foreach (var tail in order.Skip(i).ToList()) forms[tail].ClearOrder();
                    order.RemoveRange(i, order.Count - i);
                    finishTimer?.Stop();
                    return;
                }
                order.Add(gdi);
                // The second argument switches the hint to the "applying" message on the last
                // screen.
                f.ShowOrder(order.Count, order.Count == forms.Count);
                if (order.Count == forms.Count)
                {
                    // Any earlier timer is disposed first; reaching the full count again after a
                    // clear creates a new timer.
                    finishTimer?.Dispose();
                    finishTimer = new System.Windows.Forms.Timer { Interval = 1400 };
                    // The order list is copied so the result cannot shift afterwards; standing and
                    // asked are passed as the live sets.
                    finishTimer.Tick += (_, _) => { finishTimer.Stop(); done((order.ToList(), standing, asked)); };
                    finishTimer.Start();
                }
            };
            f.StandingChanged += on => { if (on) standing.Add(gdi); else standing.Remove(gdi); };
            f.Cancelled += () => done(null);
            forms[gdi] = f;
        }
        // If no monitor matched a screen, nothing is shown and the returned task is faulted, which
        // Layout lets propagate after its finally block runs.
        if (forms.Count == 0)
        {
            tcs.TrySetException(new InvalidOperationException("Não consegui abrir as telas para escolher. Tente de novo."));
            return tcs.Task;
        }
        // The display event is hooked only after the forms exist, and done unhooks it. Any display
        // change during picking cancels, because the monitor list is then out of date.
        changed = (_, _) => done(null);
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += changed;
        foreach (var f in forms.Values) f.Show();
        // The two-minute limit starts last, and its tick cancels in the same way as Esc.
        limit.Tick += (_, _) => done(null); limit.Start();
        return tcs.Task;
    }

    /// <summary>Full-screen form for one screen: a large letter, replaced by the screen's number once it is picked.</summary>
    private sealed class PickForm : System.Windows.Forms.Form
    {
        public event Action? Picked, Cancelled;
        public event Action<bool>? StandingChanged;
        private readonly System.Windows.Forms.Label _big = new(), _hint = new();
        private readonly System.Windows.Forms.Button _stand = new(), _cancel = new();
        private readonly System.Windows.Forms.Screen _screen;
        private bool _standing;
        private string _letter = "", _intro = "";
        public PickForm(string letter, string name, System.Windows.Forms.Screen screen, int total, bool standing)
        {
            _screen = screen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // The form is placed 40 pixels inside its own screen before Load maximizes it, so the
            // maximized window fills that screen.
            Location = new System.Drawing.Point(screen.Bounds.X + 40, screen.Bounds.Y + 40);
            Size = new System.Drawing.Size(400, 300);
            BackColor = System.Drawing.Color.FromArgb(8, 10, 12);
            ForeColor = System.Drawing.Color.FromArgb(238, 241, 244);
            // KeyPreview lets Esc reach the form's KeyDown even when a button has focus.
            KeyPreview = true; Cursor = System.Windows.Forms.Cursors.Hand;
            _big.Text = letter; _letter = letter;
            _big.Font = new System.Drawing.Font("Segoe UI Semibold", 150f);
            _big.ForeColor = System.Drawing.Color.FromArgb(62, 240, 168);
            _big.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; _big.Dock = System.Windows.Forms.DockStyle.Fill;

            _hint.Text = total > 1
                ? $"{name}\n\nClique nas telas na ordem da mesa: primeiro a da ESQUERDA, depois a do lado, até a da DIREITA.\nSe esta tela estiver em pé, marque o botão abaixo antes."
                : $"{name}\n\nSe esta tela estiver em pé, marque o botão abaixo. Depois clique em qualquer lugar.";
            _intro = _hint.Text;
            _hint.Font = new System.Drawing.Font("Segoe UI", 15f);
            _hint.TextAlign = System.Drawing.ContentAlignment.TopCenter; _hint.Dock = System.Windows.Forms.DockStyle.Bottom; _hint.Height = 190;

            // Bar with the standing toggle and cancel; clicks on these buttons never pick the screen.
            var bar = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 90, BackColor = BackColor };
            Style(_stand, "Esta tela está em pé"); Style(_cancel, "Cancelar (Esc)");
            _stand.Width = 300; _cancel.Width = 220;
            bar.Controls.Add(_stand); bar.Controls.Add(_cancel);
            // Centers the two buttons with a 20-pixel gap each time the bar resizes, including
            // when Load changes the bar's height.
            bar.Resize += (_, _) =>
            {
                int w = _stand.Width + 20 + _cancel.Width;
                _stand.Location = new System.Drawing.Point((bar.Width - w) / 2, 16);
                _cancel.Location = new System.Drawing.Point(_stand.Right + 20, 16);
            };
            Controls.Add(_big); Controls.Add(_hint); Controls.Add(bar);
            _stand.Click += (_, _) => { SetStanding(!_standing); StandingChanged?.Invoke(_standing); };
            _cancel.Click += (_, _) => Cancelled?.Invoke();
            // Picking covers the label, the hint and the form's own surface; only the bar's
            // buttons do something else.
            _big.Click += (_, _) => Picked?.Invoke();
            _hint.Click += (_, _) => Picked?.Invoke();
            Click += (_, _) => Picked?.Invoke();
            KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) Cancelled?.Invoke(); };
            Load += (_, _) =>
            {
                WindowState = System.Windows.Forms.FormWindowState.Maximized;
                // The scale comes from the form's DPI and is never below 1. At 144 DPI it is 1.5,
                // so the hint becomes 285 pixels high and the standing button 450 by 81.
                float f = Math.Max(1f, DeviceDpi / 96f);
                _hint.Height = (int)(190 * f); bar.Height = (int)(90 * f);
                _stand.Size = new System.Drawing.Size((int)(300 * f), (int)(54 * f));
                _cancel.Size = new System.Drawing.Size((int)(220 * f), (int)(54 * f));
            };
            // Sets the toggle to match the screen's current orientation without raising
            // StandingChanged; PickOnScreens fills its own standing set separately.
            SetStanding(standing);
        }

        private void Style(System.Windows.Forms.Button b, string text)
        {
            b.Text = text; b.Height = 54; b.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            b.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(44, 52, 62);
            b.BackColor = System.Drawing.Color.FromArgb(22, 27, 34); b.ForeColor = ForeColor;
            b.Font = new System.Drawing.Font("Segoe UI Semibold", 13f); b.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        public void SetStanding(bool on)
        {
            _standing = on;
            _stand.Text = on ? "Em pé: sim" : "Esta tela está em pé";
            _stand.BackColor = on ? System.Drawing.Color.FromArgb(28, 54, 44) : System.Drawing.Color.FromArgb(22, 27, 34);
            _stand.FlatAppearance.BorderColor = on ? System.Drawing.Color.FromArgb(62, 240, 168) : System.Drawing.Color.FromArgb(44, 52, 62);
        }

        public void ShowOrder(int n, bool last)
        {
            // n is 1-based and comes from order.Count.
            _big.Text = n + "º";
            _hint.Text = (n == 1 ? "Esta é a primeira, a da esquerda." : $"Esta é a {n}ª da esquerda para a direita.")
                + (last ? "\nPronto. Aplicando…" : "\nAgora clique na próxima. Clicou errado? Clique de novo nesta para desfazer.");
        }

        public void ClearOrder()
        {
            // Restores the letter and the hint text saved in the constructor.
            _big.Text = _letter;
            _hint.Text = _intro;
        }
    }

    // ---------------- automatic stage (display connected) ----------------

    /// <summary>New screens: the first time a connection is seen, with automatic repair on, fixes what it can
    /// and says what was done; otherwise reports what could be fixed. Each connection is remembered once.</summary>
    public async Task OnNewScreens(string signature, string text)
    {
        // Every error, including the exception FixAll throws when another change is running, is
        // logged here and never reaches the caller.
        try
        {
            var s = _core.Settings;
            var issues = Check();
            var fixable = issues.Where(i => i.AutoFix).ToList();
            var count = _core.Displays.GetMonitors().Count;
            // ConnHandled is created on first use; fresh is true when this signature has not been
            // seen before.
            var fresh = !(s.ConnHandled ??= new List<string>()).Contains(signature);
            _shell.Ev("conn", new { n = issues.Count });
            // Seen records the signature once and keeps at most the 30 most recent, dropping the
            // oldest first. Settings are saved only when something was added.
            void Seen() { if (!s.ConnHandled.Contains(signature)) { s.ConnHandled.Add(signature); if (s.ConnHandled.Count > 30) s.ConnHandled.RemoveAt(0); _core.SaveSettings(); } }
            // Automatic repair needs all three: fixable issues, a connection not seen before, and
            // the setting turned on. FixAll's messages are shown exactly as returned, even when it
            // declined to run.
            if (fixable.Count > 0 && fresh && s.ConnAutoFix)
            {
                _core.Log.Info($"Assistente de conexão: {fixable.Count} problema(s) em {text}");
                _shell.Notify("Assistente de conexão", $"Telas novas ligadas. Encontrei {fixable.Count} {(fixable.Count == 1 ? "problema" : "problemas")} e vou arrumar. Confirme na tela com Manter.");
                var done = await FixAll("Assistente de conexão");
                Seen();
                _shell.Notify("Assistente de conexão", string.Join(" · ", done));
                _shell.Ev("conn", new { n = Check().Count });
                return;
            }
            // Otherwise the signature is marked as seen straight away, so a later identical
            // connection gets at most the problem report, never the first-time hint.
            Seen();
            if (fixable.Count > 0)
                _shell.Notify("Assistente de conexão", $"Encontrei {fixable.Count} {(fixable.Count == 1 ? "problema" : "problemas")} nas telas. Abra o DisplayOS e toque em Arrumar tudo.");
            else if (fresh && count >= 2)
                _shell.Notify("Assistente de conexão", "Telas novas ligadas. Se alguma estiver em pé ou o mouse passar para o lado errado, abra o DisplayOS e toque em \"Em pé e ordem\" (2 cliques).");
        }
        catch (Exception ex) { _core.Log.Error("Assistente de conexão", ex); }
    }

    // ---------------- bridge ----------------

    public async Task<object?> Handle(string cmd, JsonObject args)
    {
        switch (cmd)
        {
            case "connCheck":
                return State();
            case "connFix":
            {
                var done = await FixAll("Assistente de conexão");
                // _lastOk is read after the await, so it belongs to this run.
                return new { ok = _lastOk, text = string.Join(" · ", done), st = State() };
            }
            case "connLayout":
            {
                var text = await Layout();
                // A cancelled pick is not an error inside Layout, but here it reports ok as false.
                return new { ok = _lastOk && !text.StartsWith("Cancelado"), text, st = State() };
            }
            case "connSet":
            {
                var auto = false;
                // A missing or non-boolean auto value becomes false, which turns automatic repair
                // off.
                try { auto = args?["auto"]?.GetValue<bool>() ?? false; } catch { }
                _core.Settings.ConnAutoFix = auto;
                _core.SaveSettings();
                return State();
            }
        }
        throw new InvalidOperationException("Pedido desconhecido: " + cmd);
    }

    /// <summary>
    /// Runs Check again on every call, so each reply carries the current issues, the monitor count
    /// and how many issues can be fixed automatically.
    /// </summary>
    private object State()
    {
        var issues = Check();
        return new
        {
            auto = _core.Settings.ConnAutoFix,
            n = _core.Displays.GetMonitors().Count,
            issues = issues.Select(i => new { i.Kind, i.Name, i.Title, i.Text, i.AutoFix }),
            fixable = issues.Count(i => i.AutoFix),
        };
    }

    /// <summary>
    /// Returns the effective DPI divided by 96, so 144 DPI gives 1.5. Any failure, or a screen that
    /// cannot be found, gives 1.0.
    /// </summary>
    private static double Scale(string gdiName)
    {
        try
        {
            var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, gdiName, StringComparison.OrdinalIgnoreCase));
            if (screen == null) return 1.0;
            // A point one pixel inside the screen's top-left corner picks out that monitor for
            // MonitorFromPoint.
            var pt = new POINT { X = screen.Bounds.X + 1, Y = screen.Bounds.Y + 1 };
            var monitor = MonitorFromPoint(pt, 2 /* MONITOR_DEFAULTTONEAREST */);
            if (GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out _) == 0 && dpiX > 0) return dpiX / 96.0;
        }
        catch { }
        return 1.0;
    }
}
