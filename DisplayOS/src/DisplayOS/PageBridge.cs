/*
 * Answers named requests from the hosted page by calling into the application core, the displays
 * service, the licence service and the main window, and returns anonymous objects that go back to
 * the page. Handle first offers each verb to the smart-window and connection-assistant handlers,
 * then dispatches the rest through one switch, and throws on names nobody claims. The view verbs
 * rebuild their answers from fresh monitor and adapter lists on every call. The unlock, undo and
 * full-test verbs share the Busy flag, which SetBusy also reports to the page. Some requests leave
 * state for later ones: DDC readings in _ddc, file-dialog picks in _picked, the update result in
 * _update and the last full-test text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DisplayOS.App.Native;
using System.Windows.Forms;
using OblaLin;
using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using DisplayOS.Core.Plataforma;
using DisplayOS.Core.Unlock;
using DisplayOS.Licensing;

namespace DisplayOS;

/// <summary>Handles the requests the page sends.</summary>
internal sealed class PageBridge
{
    /// <summary>
    /// The page gets this value through state, the full-test header prints it, and it is the
    /// argument passed to CheckUpdateAsync, so the update check runs against this string.
    /// </summary>
    public const string Version = "2.9.3";

    private readonly AppCore _core;
    private readonly MainForm _shell;
    /// <summary>
    /// Set only when FullTest runs to its end without throwing. Until then SaveReport with full set
    /// returns false without opening a dialog. It lives in memory only, so a restart forgets it.
    /// </summary>
    private string? _lastFullTest;
    /// <summary>
    /// Holds every path chosen through PickProgram's dialog during this run. ProfileSave accepts a
    /// program launch only if its target is in this set or is already a program launch on that
    /// profile. The comparer ignores case, like the check against stored launches, so the same file
    /// picked as C:\App.exe matches c:\app.exe.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True while an unlock, an undo or a full test is running. EnsureIdle makes applyDisplays,
    /// restoreApply and profileApply refuse while it is set. Only SetBusy changes it, so every
    /// change also reaches the page as a busy event.
    /// </summary>
    public bool Busy { get; private set; }

    public PageBridge(AppCore core, MainForm shell)
    {
        _core = core;
        _shell = shell;
    }

    /// <summary>
    /// A missing key and a JSON null both give an empty string, so callers test for Length == 0
    /// instead of null. A value of another JSON kind, such as a number, makes
    /// GetValue&lt;string&gt; throw, and the exception reaches Handle's caller.
    /// </summary>
    private static string Text(JsonObject a, string k) => a[k]?.GetValue<string>() ?? "";
    /// <summary>
    /// Any value that cannot be read as an int gives 0, the same as a missing key: a string, a
    /// fraction or a number outside the int range. Callers treat 0 as not given; for example,
    /// UnlockRun switches to a computed plan when w, h or hz is 0.
    /// </summary>
    private static int Int(JsonObject a, string k)
    {
        try { return a[k]?.GetValue<int>() ?? 0; }
        catch { return 0; }
    }
    private static bool Bool(JsonObject a, string k)
    {
        // Works like Int for flags: a missing key, a null or a non-boolean value reads as false,
        // so any option the page leaves out is off.
        try { return a[k]?.GetValue<bool>() ?? false; }
        catch { return false; }
    }

    /// <summary>Answers what the page asked.</summary>
    public async Task<object?> Handle(string verb, JsonObject args)
    {
        // Both outside handlers see the verb before the switch does. A name listed in Smart's or
        // Conn's Commands set never reaches the cases below, even if a case has the same name. The
        // null checks only keep Contains from seeing null; a null verb drops through the switch to
        // the final throw.
        if (verb != null && SmartWindows.Commands.Contains(verb)) return await _shell.Smart.Handle(verb, args);
        if (verb != null && ConnectionAssistant.Commands.Contains(verb)) return await _shell.Conn.Handle(verb, args);
        switch (verb)
        {
            case "state": return State();
            case "monitors": return MonitorsView();
            case "applyDisplays":
                // EnsureIdle throws rather than returning ok=false. Here the busy state reaches
                // the caller as an exception, while the unlock, undo and full-test verbs check
                // Busy themselves and answer with a message.
                EnsureIdle();
                return await ApplyDisplays(args);
            case "optimizePreview": return OptimizePreview();
            case "restoreInfo": return RestoreInfo();
            case "restoreApply":
                EnsureIdle();
                return await RestoreApply();
            case "explain": return await Explain(args);
            case "copy":
                // Clipboard.SetText does not accept an empty string, so when the text key is
                // missing or blank this case ends in an exception and the clipboard keeps its old
                // contents.
                Clipboard.SetText(Text(args, "text"));
                return true;
            case "lab": return Lab();
            case "labClear":
                // Answers with the rebuilt lab view, so the page redraws from the emptied log
                // without a second request.
                _core.Store.ClearLab();
                return Lab();
            case "unlock": return Unlock();
            case "unlockRun": return await UnlockRun(args);
            case "unlockUndo": return await UnlockUndo(args);
            case "measure": return await Measure(args);
            case "frameTest":
                // FrameTest opens a modal dialog, so this request finishes only after the user
                // closes it. The page then gets null.
                FrameTest(args);
                return null;
            case "profiles": return Profiles();
            case "profileTemplate":
                // Profile verbs pass two gates: this asynchronous RequireProfiles, which asks
                // AuthorizeAsync, and the synchronous RequireProfile inside each method, which
                // also checks the local HasGrant.
                await RequireProfiles();
                return ProfileTemplate(args);
            case "profileCapture":
                await RequireProfiles();
                return ProfileCapture(args);
            case "profileSave":
                await RequireProfiles();
                return ProfileSave(args);
            case "profileApply":
                EnsureIdle();
                await RequireProfiles();
                return await ProfileApply(args);
            case "profileDelete":
                return ProfileDelete(args);
            case "pickProgram":
                return PickProgram();
            case "doctor": return DoctorView();
            case "report": return Report();
            // The kind "teste" saves the stored full-test text. Any other kind, or none, builds
            // and saves a fresh diagnostic report.
            case "saveReport": return SaveReport(Text(args, "kind") == "teste");
            case "fullTest": return await FullTest();
            case "ddc": return await Ddc(args);
            case "ddcSet": return await DdcSet(args);
            case "ddcAll": return await DdcAll(args);
            case "setting": return Setting(args);
            case "licenseRenew":
                // RenewAsync returns null on success and a message otherwise. On success the
                // answer carries the default confirmation text, and in both cases it includes the
                // refreshed state so the page can redraw the licence panel.
                var renew = await _core.License.RenewAsync(force: true);
                return new { ok = renew == null, message = renew ?? "Licença confirmada.", state = State() };
            case "licenseRemove":
                _core.License.Deactivate();
                return State();
            case "update":
                // The result is kept so that a later openUpdate can open its Url. A null result
                // answers null and also clears any earlier update, so openUpdate then returns
                // false.
                _update = await _core.License.CheckUpdateAsync(Version);
                return _update == null ? null : new
                {
                    latest = _update.Latest,
                    current = Version,
                    newer = _update.Newer,
                    notes = _update.Notes,
                    hasDownload = _update.Url != null
                };
            case "openUpdate":
                // Only a URL that came back from an earlier update request is opened, never one
                // sent by the page. With none stored, the answer is false.
                if (_update?.Url == null) return false;
                // UseShellExecute passes the URL to the Windows shell, which opens it in the
                // default handler instead of starting it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_update.Url) { UseShellExecute = true });
                return true;
            case "activate":
                var act = await _core.License.ActivateAsync(Text(args, "code"));
                return new { ok = act == null, message = act ?? "Licença ativada. Obrigado pela compra.", state = State() };
            case "openLogs":
                // The shell opens the folder path in the file explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppCore.LogDir) { UseShellExecute = true });
                return true;
            // This case does not call EnsureIdle, so it also runs while a test holds Busy. The
            // answer is whatever RestoreLastConfirmed returns.
            case "emergency": return _core.RestoreLastConfirmed();
            case "assistant": return AssistantState();
            case "onboardDone":
                // Persisted at once, so state reports onboarded as true on every later start.
                _core.Settings.Onboarded = true;
                _core.SaveSettings();
                return true;
        }
        // A null verb, or any name that neither the two handlers nor the switch know, ends here,
        // and the exception text carries the verb.
        throw new InvalidOperationException("Pedido desconhecido: " + verb);
    }

    /// <summary>
    /// Header and settings data for the page. The GPU list leaves out indirect adapters and keeps
    /// one entry per name, so two identical cards show once. until is null without a current
    /// licence and otherwise a local dd/MM/yyyy date. busy and busyHotkeys let the page grey out
    /// controls when it reloads.
    /// </summary>
    private object State() => new
    {
        version = Version,
        machine = Environment.MachineName,
        gpus = _core.Displays.GetAdapters().Where(a => !a.IsIndirect).Select(a => a.Name).Distinct(),
        license = new
        {
            active = _core.License.Active,
            expired = _core.License.Expired,
            daysLeft = _core.License.DaysLeft,
            email = _core.License.Current?.c,
            until = _core.License.Current == null ? null
                : DateTimeOffset.FromUnixTimeSeconds(_core.License.Current.t).LocalDateTime.ToString("dd/MM/yyyy")
        },
        settings = new
        {
            startWithWindows = _core.Settings.StartWithWindows,
            minimizeToTray = _core.Settings.MinimizeToTray,
            revertSeconds = _core.Settings.RevertSeconds,
            onboarded = _core.Settings.Onboarded
        },
        store = new { data = AppCore.DataDir, logs = AppCore.LogDir },
        busy = Busy,
        busyHotkeys = _shell.BusyHotkeys
    };

    /// <summary>
    /// Here n is the 1-based position in the current monitor list, so numbers can shift when
    /// screens are added or removed. The w and h values are sent as MonitorInfo holds them, without the
    /// Vertical swap other views apply.
    /// </summary>
    private static object MonWire(MonitorInfo m, int n) => new
    {
        id = m.Id,
        n,
        name = m.Name,
        kind = VideoPortDiagnostics.Describe(m.Connection),
        connection = m.Connection.ToString(),
        gpu = m.AdapterName,
        x = m.X,
        y = m.Y,
        w = m.Width,
        h = m.Height,
        hz = Math.Round(m.Hz, 2),
        primary = m.Primary,
        rotation = m.Rotation,
        indirect = m.Connection == ConnectionType.UsbDisplayLink,
        signalMhz = Math.Round(m.PixelRate / 1e6)
    };

    /// <summary>
    /// Each call asks Displays for a new list. The position of a monitor in this list is the
    /// 1-based n that MonWire sends, so two calls can number the same screen differently if screens
    /// change in between.
    /// </summary>
    private List<MonitorInfo> Monitors() => _core.Displays.GetMonitors();

    /// <summary>
    /// Looks the id up in the list it is given. A screen unplugged since the page loaded makes this
    /// throw, with a hint to refresh the page, instead of returning null, so callers never handle a
    /// missing monitor themselves.
    /// </summary>
    private MonitorInfo MonitorOf(List<MonitorInfo> mons, string id) =>
        mons.FirstOrDefault(m => m.Id == id) ?? throw new InvalidOperationException("Essa tela não está mais ligada. Atualize a página.");

    private void SetBusy(bool v)
    {
        // The flag is set before the event is sent, so a page that reacts to the event by asking
        // for state already sees the new value.
        Busy = v;
        _shell.Ev("busy", new { busy = v });
    }

    private void EnsureIdle()
    {
        // Only reads the flag. Verbs that start long work call SetBusy themselves after their own
        // checks.
        if (Busy) throw new InvalidOperationException("Tem um teste de frequência rodando. Espere terminar.");
    }

    private object AssistantState()
    {
        // The assistant gets the monitor list, one limits entry per monitor in the same order, and
        // the adapter advisor's warnings with their enums sent as names.
        var mons = Monitors();
        var adapters = _core.Displays.GetAdapters();
        var all = AdapterAdvisor.Advise(mons, adapters);
        return new
        {
            monitors = mons.Select((m, i) => MonWire(m, i + 1)),
            limits = mons.Select(m =>
            {
                // Adapters are matched by name. When none matches, ad is null and the planners get
                // null.
                var ad = adapters.FirstOrDefault(x => x.Name == m.AdapterName);
                var pl = ConnectionLimits.Plan(m, ad, false);
                // Takes the first lower resolution only when the plan knows a link. Otherwise cap
                // stays at its default, so width, height and hz go out as 0, which the page can
                // treat as no fallback offer.
                var cap = pl.Link != null ? ConnectionLimits.LowerResolutions(m, ad).FirstOrDefault() : default;
                return new
                {
                    monitor = m.Id,
                    current = pl.Possible ? pl.Candidates[0].Hz : pl.CurrentMaxHz,
                    max = pl.MonitorMaxHz,
                    maxMhz = pl.Link == null ? 0 : Math.Round(pl.Link.MaxClockHz / 1e6),
                    reason = pl.Possible || pl.Link != null ? null : pl.Reason,
                    width = cap.Width,
                    height = cap.Height,
                    hz = cap.Hz?.FirstOrDefault() ?? 0
                };
            }),
            warnings = all.Select(n => new
            {
                kind = n.Kind.ToString(),
                title = n.Title,
                text = n.Text,
                action = n.Action.ToString(),
                monitor = n.MonitorId
            })
        };
    }

    /// <summary>
    /// Turns the diagnosis evidence source into the label the page shows. Any source not listed,
    /// including values added to the enum later, falls to the measurement label.
    /// </summary>
    private static string Origin(InfoSource o) => o switch
    {
        InfoSource.Windows => "Windows",
        InfoSource.Edid => "EDID do monitor",
        InfoSource.Driver => "Driver",
        InfoSource.Calculo => "Cálculo",
        InfoSource.Teste => "Teste",
        _ => "Medição"
    };

    /// <summary>
    /// Any certainty other than the two named ones is shown as unknown.
    /// </summary>
    private static string Cert(Certainty c) => c switch
    {
        Certainty.Confirmado => "confirmado",
        Certainty.Inferido => "inferido",
        _ => "desconhecido"
    };

    /// <summary>
    /// Runs the refresh-rate diagnosis once per monitor against the whole lab log and keeps the
    /// monitor and adapter next to each report. The list follows the order of Monitors, so
    /// DoctorView's index i + 1 matches MonWire's numbering.
    /// </summary>
    private List<(MonitorInfo mon, AdapterInfo? ad, Diagnosis report)> Frozen()
    {
        var mons = Monitors();
        var adapters = _core.Displays.GetAdapters();
        var logs = _core.Store.LoadLab();
        return mons.Select(m =>
        {
            var ad = adapters.FirstOrDefault(a => a.Name == m.AdapterName);
            // The fourth argument is true when the monitor has an EDID override that no stored
            // EdidOverride unlock record explains. The last argument is always null here.
            return (m, ad, LimitadorHz.Diagnosticar(m, ad, logs, UsesMonitorEdid(m), null));
        }).ToList();
    }

    private bool UsesMonitorEdid(MonitorInfo m)
    {
        // An override on its own is not enough: it counts only when none of this app's own
        // EDID-override unlocks for the monitor is on record. Any exception from the registry or
        // the store reads as false, so the views still load.
        try { return EdidOverride.HasOverride(m.Id) && !_core.Store.LoadUnlocks().Any(u => u.MonitorId == m.Id && u.Method == UnlockMethod.EdidOverride); }
        catch { return false; }
    }

    /// <summary>
    /// The doctor page gets each monitor with its diagnosis: verdict, ceilings, causes with
    /// evidence, and fixes. text is made by the same ReportText that Explain sends, so what the
    /// user copies is what would go out for an explanation.
    /// </summary>
    private object DoctorView() => new
    {
        licensed = _core.License.Active,
        monitors = Frozen().Select((x, i) => new
        {
            monitor = MonWire(x.mon, i + 1),
            calibrated = UsesMonitorEdid(x.mon),
            driver = x.ad == null ? null : new { version = x.ad.DriverVersion, date = x.ad.DriverDate?.ToString("dd/MM/yyyy") },
            verdict = x.report.Verdict.ToString(),
            verdictLabel = LimitadorHz.NomeCategoria(x.report.Verdict),
            headline = x.report.Headline,
            ceilings = x.report.Ceilings.Select(c => new
            {
                label = c.Label,
                hz = c.Hz,
                detail = c.Detail,
                certainty = Cert(c.Certeza),
                limiting = c.Limiting
            }),
            causes = x.report.Causes.Select(c => new
            {
                category = c.Category.ToString(),
                categoryLabel = LimitadorHz.NomeCategoria(c.Category),
                title = c.Title,
                explanation = c.Explanation,
                chance = c.Chance,
                evidence = c.Evidence.Select(e => new
                {
                    label = e.Label,
                    value = e.Value,
                    origin = Origin(e.Fonte),
                    certainty = Cert(e.Certeza)
                })
            }),
            bestFix = Fix(x.report.BestFix),
            otherFixes = x.report.OtherFixes.Select<Fix, object?>(Fix),
            text = ReportText(x.mon, x.ad, x.report)
        })
    };

    /// <summary>
    /// A null fix stays null, so bestFix can be absent. The method is also used as a method group
    /// to turn OtherFixes into the same shape.
    /// </summary>
    private static object? Fix(Fix? f) => f == null ? null : new
    {
        title = f.Title,
        text = f.Text,
        action = f.Action.ToString(),
        width = f.Width,
        height = f.Height,
        hz = f.Hz
    };

    /// <summary>
    /// Builds the plain-text report, one line per section. Rates use the 0.## format, so 143.97
    /// prints as 143.97 and 144.00 as 144, with the decimal separator of the current culture. The
    /// driver part appears only when a version is known, and the date only inside it.
    /// </summary>
    private static string ReportText(MonitorInfo m, AdapterInfo? ad, Diagnosis r)
    {
        var t = new System.Text.StringBuilder();
        t.AppendLine(
            $"Monitor: {m.Name} ({r.Width} × {r.Height}, agora {r.CurrentHz:0.##} Hz), ligado por {VideoPortDiagnostics.Describe(m.Connection)} em {ad?.Name ?? m.AdapterName}{(ad?.DriverVersion == null ? "" : $", driver {ad.DriverVersion}{(ad.DriverDate == null ? "" : $" de {ad.DriverDate:dd/MM/yyyy}")}")}.");
        t.AppendLine($"Veredito: {LimitadorHz.NomeCategoria(r.Verdict)}. {r.Headline}");
        // Ceilings are joined with semicolons, and each one marked limiting gets a bracketed tag
        // at its end.
        t.AppendLine("Tetos: " + string.Join("; ", r.Ceilings.Select(c => $"{c.Label} {c.Hz} Hz ({c.Detail}, {Cert(c.Certeza)}){(c.Limiting ? " [limitante]" : "")}")));
        foreach (var c in r.Causes)
            t.AppendLine(
                $"Causa ({c.Chance}%): {c.Title}. {c.Explanation} Evidências: {string.Join("; ", c.Evidence.Select(e => $"{e.Label}: {e.Value} ({Origin(e.Fonte)}, {Cert(e.Certeza)})"))}");
        // Causes, the best fix and the other fixes each get their own line, so the text can be
        // read line by line.
        if (r.BestFix != null) t.AppendLine($"Melhor solução: {r.BestFix.Title}. {r.BestFix.Text}");
        foreach (var f in r.OtherFixes) t.AppendLine($"Outra opção: {f.Title}. {f.Text}");
        return t.ToString();
    }

    private async Task<object?> Explain(JsonObject args)
    {
        // The report is rebuilt here from the monitor id, so the text that goes out is always made
        // by ReportText and not taken from the page.
        var id = Text(args, "id");
        var one = Frozen().FirstOrDefault(t => t.mon.Id == id);
        // FirstOrDefault on a list of value tuples returns a tuple whose members are null, so a
        // null mon means the id is not connected any more.
        if (one.mon == null) return new { ok = false, message = "Essa tela não está mais ligada. Atualize a página." };
        // ExplainAsync returns the text, an error message or null, and a cache value in days. An
        // error is logged and also sent back so the page can show it.
        var (text, err, cache) = await _core.License.ExplainAsync(ReportText(one.mon, one.ad, one.report));
        if (err != null) _core.Log.Info("Explicar com IA: " + err);
        return new { ok = err == null, text, error = err, cacheDays = cache };
    }

    /// <summary>
    /// Labels for lab outcomes. Any outcome not named, including the measurement outcome, gets the
    /// measurement label.
    /// </summary>
    private static string Outcome(TestOutcome o) => o switch
    {
        TestOutcome.Aceito => "Aceito",
        TestOutcome.RecusadoPeloDriver => "Recusado pelo driver",
        TestOutcome.MetodoFalhou => "Método não conseguiu",
        TestOutcome.Revertido => "Revertido",
        TestOutcome.Erro => "Erro",
        _ => "Medição"
    };

    /// <summary>
    /// Labels for lab table cells. Every status not named above falls to the last label, the one
    /// for a rate that needs more than the cable carries.
    /// </summary>
    private static string Status(ModeStatus s) => s switch
    {
        ModeStatus.Ativo => "Em uso",
        ModeStatus.Disponivel => "No Windows",
        ModeStatus.Destravavel => "Dá para destravar",
        ModeStatus.AcimaDoMonitor => "Acima do monitor",
        _ => "Não cabe no cabo"
    };

    /// <summary>
    /// Builds the lab page: for each monitor, a LabTable of resolution rows and per-rate cells, the
    /// lower-resolution fallback modes and the planner's candidate rates; then the log and its
    /// counts. Each call reads the log once, and all three parts use that same copy.
    /// </summary>
    private object Lab()
    {
        var mons = Monitors();
        var adapters = _core.Displays.GetAdapters();
        var log = _core.Store.LoadLab();
        return new
        {
            licensed = _core.License.Active,
            lines = mons.Select((m, i) =>
            {
                var ad = adapters.FirstOrDefault(a => a.Name == m.AdapterName);
                // LabTable combines the monitor's modes, the adapter and the lab log into cells,
                // each with a status, the pixel clock and the most recent test result.
                var cells = OblaLin.LabTable.Build(m, ad, log);
                var plan = ConnectionLimits.Plan(m, ad, false);
                return new
                {
                    monitor = MonWire(m, i + 1),
                    calibrated = UsesMonitorEdid(m),
                    rows = cells.Select(c => new
                    {
                        width = c.Width,
                        height = c.Height,
                        native = c.Native,
                        listedMax = c.ListedMax,
                        linkMax = c.LinkMax,
                        best = c.Best,
                        cells = c.Cells.Select(e => new
                        {
                            hz = e.Hz,
                            status = e.Status.ToString(),
                            statusLabel = Status(e.Status),
                            clockMhz = e.ClockMHz,
                            result = e.LastTest?.ToString(),
                            resultLabel = e.LastTest is TestOutcome rs ? Outcome(rs) : null,
                            when = e.LastTestAt?.ToString("dd/MM HH:mm")
                        })
                    }),
                    modes = ConnectionLimits.LowerResolutions(m, ad).Select(x => new
                    {
                        w = x.Width,
                        h = x.Height,
                        hz = x.Hz
                    }),
                    candidates = plan != null && plan.Possible ? plan.Candidates.Select(c => c.Hz) : Enumerable.Empty<int>()
                };
            }),
            attempts = log.Take(200).Select(a => new
            {
                when = a.At.ToString("dd/MM/yyyy HH:mm"),
                monitor = a.MonitorId,
                name = a.Monitor,
                gpu = a.Gpu,
                driver = a.Driver,
                connection = a.Connection,
                width = a.Width,
                height = a.Height,
                hz = a.Hz,
                clockMhz = a.ClockMHz,
                methodLabel = a.Method is UnlockMethod m ? ConnectionLimits.MethodLabel(m) : null,
                result = a.Outcome.ToString(),
                resultLabel = Outcome(a.Outcome),
                detail = a.Detail,
                measuredHz = a.MeasuredHz,
                jitterMs = a.JitterMs,
                windowsHz = a.WindowsHz
            }),
            counts = new
            {
                accepted = log.Count(a => a.Outcome == TestOutcome.Aceito),
                refused = log.Count(a => a.Outcome == TestOutcome.RecusadoPeloDriver),
                reverted = log.Count(a => a.Outcome == TestOutcome.Revertido),
                other = log.Count(a => a.Outcome is TestOutcome.MetodoFalhou or TestOutcome.Erro),
                measured = log.Count(a => a.Outcome == TestOutcome.Medicao)
            }
        };
    }

    /// <summary>
    /// The display settings view: each monitor's grouped Windows modes, its port limit and the
    /// values the form starts from.
    /// </summary>
    private object MonitorsView()
    {
        var mons = Monitors();
        // The snapshot holds the integer rates that the display service works with. It is read
        // here so that the form starts from the same numbers ApplyDisplays will compare against.
        var wanted = _core.Displays.Snapshot();
        return new
        {
            revertSeconds = _core.Settings.RevertSeconds,
            monitors = mons.Select((m, i) =>
            {
                // d is null when the snapshot has no entry for this monitor, and hz then falls
                // back to the live rate.
                var d = wanted.FirstOrDefault(x => x.MonitorId == m.Id);
                var (mode, certainty) = VideoPortDiagnostics.PortLimit(m);
                var vertical = m.Vertical;
                return new
                {
                    monitor = MonWire(m, i + 1),
                    maxHz = m.MaxHzAtCurrentResolution,
                    mode,
                    certainty = certainty.ToString(),
                    modes = OblaLin.ModeCatalog.GroupModes(m.Modes).Select(g => new { w = g.w, h = g.h, hz = g.rates }),
                    current = new
                    {
                        w = vertical ? m.Height : m.Width,
                        h = vertical ? m.Width : m.Height,
                        hz = d?.Hz ?? (int)Math.Round(m.Hz),
                        rotation = m.Rotation,
                        primary = m.Primary
                    }
                };
            })
        };
    }

    /// <summary>
    /// The unlock page: for each monitor, the recommended and advanced plans, the lower-resolution
    /// ladder, the extreme plans and the full-resolution plan, with the flags that choose which of
    /// them the page offers. After that comes the list of unlocks that can be undone.
    /// </summary>
    private object Unlock()
    {
        var mons = Monitors();
        var adapters = _core.Displays.GetAdapters();
        // One read of the unlock records serves both the edidOff flag of every monitor and the
        // undo list.
        var undo = _core.Store.LoadUnlocks();
        return new
        {
            licensed = _core.License.Active,
            revertSeconds = _core.Settings.RevertSeconds,
            monitors = mons.Select((m, i) =>
            {
                var ad = adapters.FirstOrDefault(a => a.Name == m.AdapterName);
                // The false and true arguments give the recommended and advanced plans. UnlockRun
                // makes the same choice from its advanced flag.
                var plan = ConnectionLimits.Plan(m, ad, false);
                var advanced = ConnectionLimits.Plan(m, ad, true);
                // This range test depends on the declared order of ConnectionType: every value
                // from Interna through Virtual counts as "other", so reordering or inserting enum
                // members changes which screens are offered an unlock.
                var other = m.Connection is >= ConnectionType.Interna and <= ConnectionType.Virtual;
                // A monitor is worth an offer when a plan is possible, or when the monitor or the
                // link could go above today's maximum. For example, with a current maximum of 60
                // and a monitor maximum of 75, the offer shows even if no plan is possible yet.
                var worth = !other && (plan.Possible || plan.MonitorMaxHz > plan.CurrentMaxHz || plan.LinkMaxHz > plan.CurrentMaxHz);
                // Turns any plan into the same shape. Without a known link, linkText and
                // linkCertainty are null and both clock values are 0. Clocks are rounded to whole
                // MHz, so 533.25 MHz goes out as 533.
                object Wire(RefreshUnlockAnalysis p) => new
                {
                    possible = p.Possible,
                    reason = p.Reason,
                    width = p.Width,
                    height = p.Height,
                    currentMax = p.CurrentMaxHz,
                    monitorMax = p.MonitorMaxHz,
                    linkMax = p.LinkMaxHz,
                    linkText = p.Link?.Text,
                    linkCertainty = p.Link?.Certeza.ToString(),
                    linkMaxMhz = p.Link == null ? 0 : Math.Round(p.Link.MaxClockHz / 1e6),
                    linkSafeMhz = p.Link == null ? 0 : Math.Round(p.Link.SafeClockHz / 1e6),
                    candidates = p.Candidates.Select(c => new
                    {
                        hz = c.Hz,
                        aboveConfirmedLink = c.AboveConfirmedLink,
                        aboveMonitorRange = c.AboveMonitorRange,
                        note = c.Note,
                        mhz = Math.Round(c.Timing.PixelClockHz / 1e6),
                        formula = c.Timing.Formula
                    }),
                    methods = p.Methods.Select(ConnectionLimits.MethodLabel),
                    canEdid = p.Methods.Contains(UnlockMethod.EdidOverride)
                };
                return new
                {
                    monitor = MonWire(m, i + 1),
                    recommended = Wire(plan),
                    advanced = Wire(advanced),
                    worth,
                    ladder = ConnectionLimits.LowerResolutions(m, ad).Select(x => new
                    {
                        w = x.Width,
                        h = x.Height,
                        hz = x.Hz.Select(hz => new { hz, mhz = Math.Round(TimingFormulas.CvtRb2(x.Width, x.Height, hz).PixelClockHz / 1e6) })
                    }),
                    extremeLink = m.Connection is ConnectionType.Hdmi or ConnectionType.DisplayPort,
                    extreme = Wire(ConnectionLimits.ExtremePlan(m, ad, false)),
                    extremeOver = Wire(ConnectionLimits.ExtremePlan(m, ad, true)),
                    full = Wire(ConnectionLimits.FullResPlan(m, ad)),
                    offerFull = m.Edid is { Valid: true } e && e.Native != null && !m.ListedModes(e.Native.Width, e.Native.Height).Any()
                        && m.Connection != ConnectionType.UsbDisplayLink,
                    edidOff = EdidOverride.HasOverride(m.Id) && !undo.Any(u => u.MonitorId == m.Id)
                };
            }),
            undo = undo.Select((u, i) => new
            {
                n = i,
                key = Key(u),
                name = u.Name,
                width = u.Width,
                height = u.Height,
                hz = u.Hz,
                beforeHz = u.BeforeHz,
                method = ConnectionLimits.MethodLabel(u.Method),
                when = u.At.ToString("dd/MM/yyyy")
            })
        };
    }

    /// <summary>
    /// Checks run in this order: Busy, licence, monitor id, server authorisation, then choice of
    /// plan. Only after all of them does it raise Busy and run the unlock. Each refusal comes back
    /// as ok=false with a message instead of an exception, except an unknown monitor, which throws
    /// through MonitorOf.
    /// </summary>
    private async Task<object> UnlockRun(JsonObject args)
    {
        if (Busy) return new { ok = false, message = "Já tem um teste rodando." };
        if (!_core.License.Active) return new { ok = false, message = "Ative a licença para destravar." };

        var mons = Monitors();
        var mon = MonitorOf(mons, Text(args, "id"));
        var denied = await _core.License.AuthorizeAsync("destravar", mon.Id);
        if (denied != null) return new { ok = false, message = denied };
        var ad = _core.Displays.GetAdapters().FirstOrDefault(a => a.Name == mon.AdapterName);

        var w = Int(args, "w");
        var h = Int(args, "h");
        var hz = Int(args, "hz");
        RefreshUnlockAnalysis plan;
        // full wins over everything else. Without a complete w, h and hz, the extreme flag picks
        // ExtremePlan, with overLimit passed through, and otherwise the normal or advanced plan.
        // With all three values, the checks below decide.
        if (Bool(args, "full")) plan = ConnectionLimits.FullResPlan(mon, ad);
        else if (w <= 0 || h <= 0 || hz <= 0) plan = Bool(args, "extreme") ? ConnectionLimits.ExtremePlan(mon, ad, Bool(args, "overLimit")) : ConnectionLimits.Plan(mon, ad, Bool(args, "advanced"));
        else
        {
            // Re-plan the one the button names, so the numbers cannot have been edited
            // in the page: every value must be one this monitor allows.
            var listed = ConnectionLimits.Plan(mon, ad, false);
            // At the recommended plan's own size, the rate must be above today's maximum and no
            // higher than the top candidate. With CurrentMaxHz 60 and a top candidate of 75, a
            // rate from 61 to 75 passes, while 60 or 76 is refused.
            if (w == listed.Width && h == listed.Height)
            {
                if (!listed.Possible || hz > listed.Candidates[0].Hz || hz <= listed.CurrentMaxHz)
                    return new { ok = false, message = "Essa frequência não está entre as que cabem nesta tela. Atualize a página." };
            }
            else
            {
                // At any other size, the rate must be one of those listed for that size. A size
                // that is not listed leaves cap at its default, whose null Hz is refused.
                var cap = ConnectionLimits.LowerResolutions(mon, ad).FirstOrDefault(r => r.Width == w && r.Height == h);
                if (cap.Hz == null || !cap.Hz.Contains(hz))
                    return new { ok = false, message = "Essa opção não cabe nesta tela. Atualize a página." };
            }
            // The plan that runs is worked out again here from the checked values. It is not a
            // copy of the plan the page showed.
            plan = ConnectionLimits.PlanAtResolution(mon, ad, w, h, hz);
        }
        // The planner's own reason goes to the page unchanged.
        if (!plan.Possible) return new { ok = false, message = plan.Reason };

        // Busy is raised only after every check has passed, so refused requests never flip it. The
        // finally block lowers it again even when Run throws. It is looked at again here because
        // another request may have raised it while this one awaited the licence.
        if (Busy) return new { ok = false, message = "Já tem um teste rodando." };
        SetBusy(true);
        try
        {
            // Every progress text from the unlock goes to the page as a progress event while the
            // await is pending.
            var r = await _core.Unlock.UnlockAsync(mon, plan, s => _shell.Ev("progress", new { message = s }));
            return new { ok = r.Success, message = r.Message };
        }
        catch (Exception ex)
        {
            _core.Log.Error("Destravar", ex);
            return new { ok = false, message = "Algo deu errado e o teste foi interrompido; o que estava em teste foi desfeito. " + ex.Message };
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Identifies an unlock record by monitor, method, mode and timestamp ticks. The ticks keep
    /// apart two unlocks of the same mode on the same monitor made at different times.
    /// </summary>
    private static string Key(UnlockRecord o) => $"{o.MonitorId}|{o.Method}|{o.Width}x{o.Height}@{o.Hz}|{o.At.Ticks}";

    private async Task<object> UnlockUndo(JsonObject args)
    {
        if (Busy) return new { ok = false, message = "Já tem um teste rodando." };
        var items = _core.Store.LoadUnlocks();
        // Matching on the key rather than on a position means a list that changed since the page
        // loaded cannot point the undo at a different record.
        var i = items.FindIndex(o => Key(o) == Text(args, "key"));
        if (i < 0) return new { ok = false, message = "Esse modo não está mais na lista. Atualize a página." };
        // No licence check comes first, so an undo works even after the licence has lapsed. Busy
        // stays raised during the rollback.
        SetBusy(true);
        try
        {
            var note = await _core.Unlock.RollbackAsync(items[i]);
            // Success is read from the note: a note that begins with "Não" counts as a failure,
            // and any other note counts as success.
            return new { ok = !note.StartsWith("Não"), message = note };
        }
        catch (Exception ex)
        {
            _core.Log.Error("Desfazer", ex);
            return new { ok = false, message = "Não consegui desfazer: " + ex.Message };
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task<object> Measure(JsonObject args)
    {
        var mon = MonitorOf(Monitors(), Text(args, "id"));
        // Only the GDI device name is passed to the worker thread, and the meter runs there so the
        // window stays responsive.
        var name = mon.GdiName;

        // The second argument is passed to the meter as given, and the full test passes a
        // different value.
        var r = await Task.Run(() => VBlankMeter.Measure(name, 400));
        // Only a successful measurement is logged and stored in the lab log. A failure is just
        // returned to the page.
        if (r.Ok)
        {
            _core.Log.Info($"Medição {mon.Name}: {r.Hz:0.00} Hz, {r.JitterMs:0.00} ms, {r.Missed} atrasos");
            var gpu = _core.Displays.GetAdapters().FirstOrDefault(a => a.Name == mon.AdapterName);
            // Width and height are stored as seen on screen, swapped for a vertical monitor, so
            // the entry lines up with the lab table rows.
            int w = mon.Vertical ? mon.Height : mon.Width;
            int h = mon.Vertical ? mon.Width : mon.Height;
            // The entry keeps the measured rate and jitter beside the rate Windows reports, each
            // rounded to two places, so the lab can show how far apart they are.
            _core.Store.AddLab(new LabTestResult
            {
                MonitorId = mon.Id,
                Monitor = mon.Name,
                Gpu = gpu?.Name ?? mon.AdapterName,
                Driver = gpu?.DriverVersion,
                Connection = VideoPortDiagnostics.Describe(mon.Connection),
                Width = w,
                Height = h,
                Hz = (int)Math.Round(mon.Hz),
                ClockMHz = (int)Math.Round(mon.PixelRate / 1e6),
                Outcome = TestOutcome.Medicao,
                Detail = $"{r.Samples} quadros, {r.Missed} atrasos",
                MeasuredHz = Math.Round(r.Hz, 2),
                JitterMs = Math.Round(r.JitterMs, 2),
                WindowsHz = Math.Round(mon.Hz, 2)
            });
        }
        // The same shape is sent whether or not the measurement worked, with error set when it did
        // not.
        return new { ok = r.Ok, error = r.Error, hz = Math.Round(r.Hz, 2), jitter = Math.Round(r.JitterMs, 2), samples = r.Samples, missed = r.Missed, windows = Math.Round(mon.Hz, 2) };
    }

    private void FrameTest(JsonObject args)
    {
        var mon = MonitorOf(Monitors(), Text(args, "id"));
        // The using declaration disposes the dialog once ShowDialog returns.
        using var dlg = new FrameTest(mon);
        dlg.ShowDialog(_shell);
    }

    private static object PortCell(DisplayOS.App.Native.Ddc.Value v, byte code) =>
        new { current = v.Current, max = v.Max > 0 ? v.Max : 100 };

    /// <summary>
    /// Builds the input choices. Capability values for the input code are cut to their low byte,
    /// and the common input list is used when the monitor lists none. The current input is added at
    /// the front if it is missing, and duplicates are removed. Example: values 15, 17, 15 with
    /// current input 27 become 27, 15, 17.
    /// </summary>
    private static List<int> InputList(DisplayOS.App.Native.Ddc.Reading r)
    {
        var l = r.Caps.Values(0x60).Select(v => v & 0xFF).ToList();
        if (l.Count == 0) l = OblaLin.VcpCodes.CommonInputs.ToList();
        if (r.Values.TryGetValue(0x60, out var o) && !l.Contains(o.Current & 0xFF))
            l.Insert(0, o.Current & 0xFF);
        return l.Distinct().ToList();
    }

    /// <summary>
    /// Each control appears only if the reading holds its code. The preset also needs at least one
    /// value in the capabilities, and input options come from InputList. Codes the page does not
    /// know are not sent.
    /// </summary>
    private static object CtlWire(MonitorInfo mon, int n, DisplayOS.App.Native.Ddc.Reading r) => new
    {
        monitor = MonWire(mon, n),
        ok = r.Ok,
        error = r.Error,
        model = r.Caps.Model,
        brightness = r.Values.TryGetValue(0x10, out var b) ? PortCell(b, 0x10) : null,
        contrast = r.Values.TryGetValue(0x12, out var c) ? PortCell(c, 0x12) : null,
        volume = r.Values.TryGetValue(0x62, out var v) ? PortCell(v, 0x62) : null,
        input = r.Values.TryGetValue(0x60, out var i)
            ? new { current = i.Current & 0xFF,
                    options = InputList(r).Select(x => new { code = x, name = OblaLin.VcpCodes.InputName(x) }) }
            : null,
        preset = r.Values.TryGetValue(0x14, out var p) && r.Caps.Values(0x14).Count > 0
            ? new { current = p.Current & 0xFF,
                    options = r.Caps.Values(0x14).Select(x => new { code = x & 0xFF, name = OblaLin.VcpCodes.PresetName(x) }) }
            : null
    };

    private async Task<object> Ddc(JsonObject args)
    {
        // fresh calls Forget before reading, so a request with fresh set reads the monitors again
        // rather than from anything Forget clears.
        if (Bool(args, "fresh")) DisplayOS.App.Native.Ddc.Forget();
        var mons = Monitors();
        // All monitors are read in sequence on one worker thread. read[i] belongs to mons[i] by
        // position.
        var read = await Task.Run(() => mons.Select(m => DisplayOS.App.Native.Ddc.Read(m)).ToList());
        lock (_ddc)
        {
            // The cache is replaced as a whole, so monitors that are no longer connected drop out
            // of it.
            _ddc.Clear();
            for (var i = 0; i < mons.Count; i++) _ddc[mons[i].Id] = read[i];
        }
        return new { licensed = _core.License.Active, monitors = mons.Select((m, i) => CtlWire(m, i + 1, read[i])) };
    }

    /// <summary>
    /// Holds the last DDC reading of each monitor, keyed by monitor id, as the ddc verb stored it.
    /// DdcSet, DdcAll and the profile views read it through Current. After a successful set, the
    /// cached Values entry is overwritten in place. Every access holds a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, DisplayOS.App.Native.Ddc.Reading> _ddc = new();

    private DisplayOS.App.Native.Ddc.Reading? Current(string id)
    {
        // Returns null when no reading is cached for the id, which happens when the ddc verb has
        // not run since the screen was connected.
        lock (_ddc) return _ddc.TryGetValue(id, out var r) ? r : null;
    }

    private async Task<object> DdcSet(JsonObject args)
    {
        // The licence and the server authorisation are checked before the monitor is even looked
        // up.
        if (!_core.License.Active) return new { ok = false, message = "O Controle do Monitor faz parte da licença. Ative em Configurações." };
        var denied = await _core.License.AuthorizeAsync("controle", null);
        if (denied != null) return new { ok = false, message = denied };
        var mon = MonitorOf(Monitors(), Text(args, "id"));
        var code = Int(args, "code");
        var value = Int(args, "value");
        // The code must fit in a byte, because every later call casts it with (byte).
        if (code < 0 || code > 255) return new { ok = false, message = "Ajuste desconhecido." };

        var r = Current(mon.Id);
        // Without a cached reading, the monitor is read once for this check, and that reading is
        // not stored in the cache.
        if (r == null) r = await Task.Run(() => DisplayOS.App.Native.Ddc.Read(mon));
        r.Values.TryGetValue((byte)code, out var cur);
        // When the reading lacks this code, cur is null and max is 0.
        int max = cur?.Max ?? 0;
        // Input values are checked against the same list the page offered, including its fallback.
        // Other codes use the values listed in the capabilities.
        var listed = code == 0x60 ? InputList(r) : r.Caps.Values((byte)code);
        if (!OblaLin.VcpCodes.AcceptsValue((byte)code, value, max, listed))
            return new { ok = false, message = "Esse valor não está entre os que este monitor aceita." };

        var error = await Task.Run(() => DisplayOS.App.Native.Ddc.Set(mon, (byte)code, value));
        if (error == null)
        {
            // Only a code already in the cached reading is updated, and its old maximum is kept,
            // so the page sees the new value without reading the monitor again.
            lock (_ddc)
                if (_ddc.TryGetValue(mon.Id, out var cached) && cached.Values.ContainsKey((byte)code))
                    cached.Values[(byte)code] = new DisplayOS.App.Native.Ddc.Value(value, cached.Values[(byte)code].Max);
            _core.Log.Info($"Controle do monitor {mon.Name}: código {code:X2} = {value}");
        }
        return new { ok = error == null, message = error };
    }

    /// <summary>
    /// Sets brightness or contrast on every monitor to the same percentage. Each monitor turns the
    /// percentage into its own scale, so 50 percent gives 50 on a monitor with a maximum of 100 and
    /// whatever ValueForPercent gives for another maximum.
    /// </summary>
    private async Task<object> DdcAll(JsonObject args)
    {
        if (!_core.License.Active) return new { ok = false, message = "O Controle do Monitor faz parte da licença. Ative em Configurações." };
        var denied = await _core.License.AuthorizeAsync("controle", null);
        if (denied != null) return new { ok = false, message = denied };
        var code = Int(args, "code");
        // The percentage is clamped, so 150 is treated as 100 and -5 as 0.
        var pct = Math.Clamp(Int(args, "percent"), 0, 100);
        if (code != 0x10 && code != 0x12)
            return new { ok = false, message = "Só brilho e contraste podem ser ajustados em todas de uma vez." };

        var mons = Monitors();
        int done = 0;
        var fails = new List<string>();
        foreach (var m in mons)
        {
            var r = Current(m.Id);
            // Monitors with no cached reading, or whose reading lacks this code, are skipped and
            // not counted as failures.
            if (r == null || !r.Values.TryGetValue((byte)code, out var v)) continue;
            int want = OblaLin.VcpCodes.ValueForPercent(pct, v.Max);
            // Monitors are set one after another, each on a worker thread, and each waits for the
            // previous one.
            var error = await Task.Run(() => DisplayOS.App.Native.Ddc.Set(m, (byte)code, want));
            if (error == null)
            {
                done++;
                lock (_ddc) r.Values[(byte)code] = new DisplayOS.App.Native.Ddc.Value(want, v.Max);
            }
            else fails.Add(m.Name);
        }
        // Example with three screens, one skipped, one set and one failing: ok is true, done is 1,
        // and the message names the failing screen. If no screen was set at all, including when
        // all were skipped, the message says none responded.
        return new { ok = done > 0, done, message = done == 0 ? "Nenhuma tela respondeu." : fails.Count > 0 ? "Não respondeu: " + string.Join(", ", fails) + "." : null };
    }

    /// <summary>
    /// The profiles page: the connected screens with their grouped modes and any cached monitor
    /// controls, then each saved profile with its displays, controls, kept windows and launches.
    /// control for a screen is null until the ddc verb has read it.
    /// </summary>
    private object Profiles()
    {
        var mons = Monitors();
        return new
        {
            licensed = _core.License.Active,
            busyHotkeys = _shell.BusyHotkeys,
            openWindows = mons.Select((m, i) => new
            {
                id = m.Id,
                name = m.Name,
                n = i + 1,
                kind = VideoPortDiagnostics.Describe(m.Connection),
                indirect = m.Connection == ConnectionType.UsbDisplayLink,
                modes = OblaLin.ModeCatalog.GroupModes(m.Modes).Select(g => new { w = g.w, h = g.h, hz = g.rates }),
                control = Current(m.Id) is { } cr ? CtlWire(m, i + 1, cr) : null
            }),
            list = _core.Profiles.Select(p => new {
                id = p.Id,
                name = p.Name,
                hotkey = p.Hotkey,
                applyDisplays = p.ApplyDisplays,
                when = p.UpdatedAt.ToString("dd/MM 'às' HH:mm"),
                windows = Math.Max(p.Windows.Select(w => w.MonitorId).Concat(p.Launch.Select(l => l.MonitorId)).Where(x => x.Length > 0).Distinct().Count(),
                    p.ApplyDisplays ? p.Displays.Count : 0),
                displays = p.Displays.Select(d =>
                {
                    // Profiles store a rotated display with its size swapped, so for 90 and 270
                    // the size is swapped back for the label. A stored 1920 × 1080 at 90 shows as
                    // 1080 × 1920.
                    bool av = d.Rotation == 90 || d.Rotation == 270;
                    return new { monitor = d.MonitorId, name = d.Name, w = av ? d.Height : d.Width, h = av ? d.Width : d.Height, hz = d.Hz, rotation = d.Rotation, primary = d.Primary,
                        current = mons.Any(m => m.Id == d.MonitorId),
                        label = $"{(av ? d.Height : d.Width)} × {(av ? d.Width : d.Height)} a {d.Hz} Hz" };
                }),
                control = p.Controls.Where(c => !c.IsEmpty).Select(c => new
                {
                    monitor = c.MonitorId,
                    name = c.Name,
                    current = mons.Any(m => m.Id == c.MonitorId),
                    brightness = c.Brightness,
                    contrast = c.Contrast,
                    volume = c.Volume,
                    input = c.Input,
                    preset = c.Preset,
                    inputName = c.Input is int ci ? OblaLin.VcpCodes.InputName(ci) : null,
                    presetName = c.Preset is int cp ? OblaLin.VcpCodes.PresetName(cp) : null
                }),
                windowsList = p.Windows.Select(w => new
                {
                    process = w.Process,
                    title = w.Title,
                    monitorName = (mons.FirstOrDefault(m => m.Id == w.MonitorId) is { } mm ? mm.Name : "não ligada agora"),
                    maximized = w.Maximized
                }),
                launch = p.Launch.Select(l => new
                {
                    kind = l.Kind,
                    target = l.Target,
                    monitor = l.MonitorId,
                    monitorName = (mons.FirstOrDefault(m => m.Id == l.MonitorId) is { } mm ? mm.Name : "não ligada agora"),
                    maximize = l.Maximize
                })
            })
        };
    }

    /// <summary>
    /// Creates and saves a profile from a layout template of today's screens, in the gaming or work
    /// form. The name gets a number if it is taken, and the hotkey takes the first free digit. It
    /// answers with the new id and a summary of each display.
    /// </summary>
    private object ProfileTemplate(JsonObject args)
    {
        RequireProfile();
        var gaming = Text(args, "kind") == "jogo";
        var displays = OblaLin.LayoutTemplate.Build(Monitors(), _core.Displays.Snapshot(), gaming);
        var name = gaming ? "Jogo" : "Trabalho";
        var n = 2;
        while (_core.Profiles.Any(p => p.Name == name)) name = (gaming ? "Jogo " : "Trabalho ") + n++;
        int key = 0;
        // Takes the lowest digit from 1 to 9 that no profile uses. When all nine are taken, key
        // stays 0 and the profile has no hotkey.
        for (var i = 1; i <= 9; i++) if (!_core.Profiles.Any(p => p.Hotkey == i)) { key = i; break; }

        var p = new Profile { Name = name, Hotkey = key, ApplyDisplays = true, Displays = displays };
        _core.Profiles.Add(p);
        // The profile is saved before the answer is built, so it exists even if the page never
        // reads the message.
        _core.SaveProfiles();
        var lines = displays.Select(d =>
        {
            bool av = d.Rotation == 90 || d.Rotation == 270;
            return $"{d.Name}: {(av ? d.Height : d.Width)} × {(av ? d.Width : d.Height)} a {d.Hz} Hz";
        });
        return new { id = p.Id, message = $"Perfil \"{name}\" criado{(key > 0 ? $" com o atalho Ctrl + Alt + {key}" : "")}. {string.Join(" · ", lines)}" };
    }

    /// <summary>
    /// The synchronous gate also needs the local profiles grant, which RequireProfiles does not
    /// check.
    /// </summary>
    private void RequireProfile()
    {
        if (!_core.License.Active || !_core.License.HasGrant("perfis"))
            throw new InvalidOperationException("Perfis fazem parte da licença. Ative em Configurações.");
    }

    /// <summary>
    /// The message from AuthorizeAsync becomes the exception text, so the page shows why the server
    /// refused.
    /// </summary>
    private async Task RequireProfiles()
    {
        if (!_core.License.Active) throw new InvalidOperationException("Perfis fazem parte da licença. Ative em Configurações.");
        var blocked = await _core.License.AuthorizeAsync("perfis", null);
        if (blocked != null) throw new InvalidOperationException(blocked);
    }

    /// <summary>
    /// Captures the current windows into a profile. A known id captures again into that profile and
    /// keeps its name. Without one, a new profile needs a name.
    /// </summary>
    private object ProfileCapture(JsonObject args)
    {
        RequireProfile();
        var name = Text(args, "name").Trim();
        Profile? existing = _core.Profiles.FirstOrDefault(x => x.Id == Text(args, "id"));
        if (existing == null && name.Length == 0) throw new InvalidOperationException("Dê um nome ao perfil.");
        // The 60-character limit matters only for a new profile, since an existing profile passes
        // its own stored name.
        if (name.Length > 60) name = name.Substring(0, 60);

        var p = _core.CaptureProfile(existing, existing?.Name ?? name);
        return new { message = $"\"{p.Name}\" salvo com {p.Windows.Count} janela(s)." };
    }

    private async Task<object> ProfileApply(JsonObject args)
    {
        RequireProfile();
        // An unknown id throws, so the page gets an error rather than an empty message.
        var p = _core.Profiles.FirstOrDefault(x => x.Id == Text(args, "id")) ?? throw new InvalidOperationException("Perfil não encontrado.");
        return new { message = await _core.ApplyProfileAsync(p) };
    }

    private object ProfileDelete(JsonObject args)
    {
        // An unknown id removes nothing, yet the list is still saved and the answer is true.
        _core.Profiles.RemoveAll(p => p.Id == Text(args, "id"));
        _core.SaveProfiles();
        return true;
    }

    /// <summary>
    /// Saves the page's edit of a profile: name, hotkey, launch list, kept windows, and optionally
    /// displays and monitor controls. The launch list and the kept windows are built into local
    /// lists and only assigned after the display and control steps.
    /// </summary>
    private object ProfileSave(JsonObject args)
    {
        RequireProfile();
        var p = _core.Profiles.FirstOrDefault(x => x.Id == Text(args, "id")) ?? throw new InvalidOperationException("Perfil não encontrado.");
        var name = Text(args, "name").Trim();
        if (name.Length == 0) throw new InvalidOperationException("Dê um nome ao perfil.");
        // The hotkey is clamped from 0 to 9, and 0 means none. If another profile already uses the
        // chosen digit, it is noted here and has its hotkey cleared at the end. Saving digit 3
        // while another profile holds 3 leaves that other profile with 0.
        var key = Math.Clamp(Int(args, "hotkey"), 0, 9);
        var dupe = _core.Profiles.FirstOrDefault(x => x != p && key > 0 && x.Hotkey == key);

        var picked = new List<LaunchItem>();
        // The launch list is built again from what the page sends. Entries with a blank target are
        // dropped, and a missing array gives an empty list.
        foreach (var l in (args["launch"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Any kind other than "site" is stored as a program.
            var kind = Text(l, "kind") == "site" ? "site" : "programa";
            var target = Text(l, "target").Trim();
            if (target.Length == 0) continue;
            if (kind == "site")
            {
                if (!Uri.TryCreate(target, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
                    throw new InvalidOperationException("Endereço de site inválido: use um que comece com https://");
                // Only absolute http or https addresses are kept, stored in the normalised
                // AbsoluteUri form.
                target = u.AbsoluteUri;
            }
            // Only dialog-picked files may ride a profile, and only what the profile already
            // stores may be asked to keep its arguments: the page cannot shape a new launch.
            else if (!_picked.Contains(target)
                     && !p.Launch.Any(o => o.Kind == "programa" && string.Equals(o.Target, target, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Escolha o programa pelo botão Adicionar programa.");

            // Launch arguments never come from the page. A launch that keeps a target already
            // stored, matched with case, keeps its Args, and a new one starts with none.
            var old = p.Launch.FirstOrDefault(o => o.Target == target);
            picked.Add(new LaunchItem
            {
                Kind = kind,
                Target = target,
                Args = old?.Args ?? "",
                MonitorId = Text(l, "monitorId"),
                Maximize = Bool(l, "maximize")
            });
        }

        var app = args["keepWindows"] as JsonArray ?? new JsonArray();
        // keepWindows holds positions in the stored window list. Entries that are not integers
        // become -1 and match nothing. With stored windows A, B, C and keepWindows [0, 2, "x"], A
        // and C remain.
        var keep = app.Select(x => { try { return x?.GetValue<int>() ?? -1; } catch { return -1; } }).ToHashSet();
        var windows = p.Windows.Where((_, i) => keep.Contains(i)).ToList();

        // Displays are touched only when the page sends them. Only rows whose monitor is both in
        // the profile and connected now are changed.
        if (args["displays"] is JsonArray darr)
        {
            var mons = Monitors();
            var changed = false;
            var boards = darr.OfType<JsonObject>().ToList();
            // The first row marked primary whose monitor is connected picks the primary. Rows for
            // screens not connected cannot become primary.
            var chosen = boards.FirstOrDefault(a => Bool(a, "primary")
                && mons.Any(m => m.Id == Text(a, "id")));
            foreach (var a in boards)
            {
                var d = p.Displays.FirstOrDefault(x => x.MonitorId == Text(a, "id"));
                var mon = mons.FirstOrDefault(m => m.Id == Text(a, "id"));
                if (d != null && mon != null)
                {
                    var w = Int(a, "w");
                    var h = Int(a, "h");
                    var hz = Int(a, "hz");
                    var rot = Int(a, "rotation");
                    // A rotation outside 0, 90, 180 and 270 keeps the stored one, while
                    // ApplyDisplays resets it to 0.
                    if (rot is not (0 or 90 or 180 or 270)) rot = d.Rotation;
                    if (!OblaLin.ModeCatalog.Supports(mon, w, h, hz))
                        throw new InvalidOperationException($"{mon.Name}: {w} × {h} a {hz} Hz não está entre os modos que o Windows aceita nessa saída.");
                    bool wideOnScreen = rot is 90 or 270;
                    // The page sends the size as seen. For 90 and 270 the profile stores it
                    // swapped, so a 1080 × 1920 screen at 90 is stored as 1920 × 1080.
                    int pw = wideOnScreen ? h : w;
                    int ph = wideOnScreen ? w : h;
                    // changed follows size and rotation only, so a change of rate alone does not
                    // make Normalize run.
                    if (pw != d.Width || ph != d.Height || rot != d.Rotation)
                        changed = true;
                    d.Width = pw;
                    d.Height = ph;
                    d.Hz = hz;
                    d.Rotation = rot;
                }
            }
            if (chosen != null)
            {
                foreach (var d in p.Displays)
                {
                    var wanted = d.MonitorId == Text(chosen, "id");
                    if (wanted != d.Primary) changed = true;
                    d.Primary = wanted;
                }
            }
            // Makes exactly one display primary. With none or several, the first primary is kept,
            // or the first display if there is none, and every other display is cleared.
            if (p.Displays.Count > 0 && p.Displays.Count(d => d.Primary) != 1)
            {
                var keep2 = p.Displays.FirstOrDefault(d => d.Primary) ?? p.Displays[0];
                foreach (var d in p.Displays) d.Primary = ReferenceEquals(d, keep2);
                changed = true;
            }
            // Normalize runs only after a change to size, rotation or primary, and its result
            // replaces the stored list.
            if (changed) p.Displays = OblaLin.DisplayLayout.Normalize(p.Displays);
        }

        // Controls are built again for every monitor the page sent. Each value goes through
        // InRange, from 0 to 100 for brightness, contrast and volume and from 0 to 255 for input
        // and preset. A value out of range or not an integer becomes null, which means not set.
        if (args["controls"] is JsonArray carr)
        {
            var mons = Monitors();
            var kept = new List<MonitorControls>();
            foreach (var o in carr.OfType<JsonObject>())
            {
                var id = Text(o, "id");
                var old = p.Controls.FirstOrDefault(c => c.MonitorId == id);
                var next = new MonitorControls
                {
                    MonitorId = id,
                    Name = mons.FirstOrDefault(m => m.Id == id)?.Name ?? old?.Name ?? "",
                    Brightness = InRange(o, "brightness", 100),
                    Contrast = InRange(o, "contrast", 100),
                    Volume = InRange(o, "volume", 100),
                    Input = InRange(o, "input", 255),
                    Preset = InRange(o, "preset", 255)
                };
                if (next.Input is int ni && ni != old?.Input)
                {
                    // A new source is only kept when the monitor lists it.
                    var lr = Current(id);
                    // With no cached reading for the monitor, AcceptsValue gets a null list, and
                    // its own rule decides.
                    if (!OblaLin.VcpCodes.AcceptsValue(0x60, ni, 0, lr != null ? InputList(lr) : null))
                        next.Input = null;
                }
                // A row whose values are all null removes that monitor's controls from the
                // profile.
                if (!next.IsEmpty) kept.Add(next);
            }
            // The monitors the page did not send keep whatever they had.
            var sentIds = carr.OfType<JsonObject>().Select(o => Text(o, "id")).ToHashSet();
            kept.AddRange(p.Controls.Where(c => !sentIds.Contains(c.MonitorId)));
            p.Controls = kept;
        }

        // The name is cut to 60 characters, the same limit ProfileCapture uses for new names.
        p.Name = name.Length > 60 ? name.Substring(0, 60) : name;
        // The other profile's hotkey and this one's windows change only once nothing above threw.
        if (dupe != null) dupe.Hotkey = 0;
        p.Hotkey = key;
        p.Windows = windows;
        p.ApplyDisplays = Bool(args, "applyDisplays");
        p.Launch = picked;
        // Stored in local time, and the list shows it as dd/MM with the hour.
        p.UpdatedAt = DateTime.Now;
        _core.SaveProfiles();
        return new { message = $"\"{p.Name}\" salvo." };
    }

    /// <summary>
    /// Only a JSON value that reads as an int and lies from 0 to max is returned. Objects, arrays,
    /// strings and fractions give null. With max 100, 101 gives null and 0 gives 0.
    /// </summary>
    private static int? InRange(JsonObject a, string k, int max)
    {
        var v = a[k] as System.Text.Json.Nodes.JsonValue;
        return v != null && v.TryGetValue<int>(out int x) && x >= 0 && x <= max ? x : null;
    }

    private string? PickProgram()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Programas (*.exe;*.lnk)|*.exe;*.lnk|Todos (*.*)|*.*",
            Title = "Escolha o programa"
        };
        // Cancelling returns null and records nothing.
        if (dlg.ShowDialog(_shell) != DialogResult.OK) return null;
        // Recording the path lets ProfileSave accept this file as a program launch during the rest
        // of this run.
        _picked.Add(dlg.FileName);
        return dlg.FileName;
    }

    /// <summary>
    /// The report view: the full text from DiagnosticReport plus a short summary of each monitor
    /// and the adapter list.
    /// </summary>
    private object Report()
    {
        var mons = Monitors();
        var adapters = _core.Displays.GetAdapters();
        return new
        {
            text = DiagnosticReport.Build(mons, adapters, Environment.MachineName, Environment.OSVersion.VersionString),
            monitors = mons.Select((m, i) =>
            {
                var (modo, cert) = VideoPortDiagnostics.PortLimit(m);
                // signal shows the EDID's vertical rate range when the EDID is valid, and modes is
                // how many modes Windows lists.
                return new { monitor = MonWire(m, i + 1), mode = modo, certainty = cert.ToString(), signal = m.Edid == null || !m.Edid.Valid ? null : $"{m.Edid.MinVHz}–{m.Edid.MaxVHz} Hz", modes = m.Modes.Count };
            }),
            adapters = adapters.Select(a => new { name = a.Name, indirect = a.IsIndirect }),
            machine = Environment.MachineName
        };
    }

    private bool SaveReport(bool full = false)
    {
        // A full report before any finished full test returns false before a dialog opens.
        if (full && _lastFullTest == null) return false;
        var text = full ? _lastFullTest! : DiagnosticReport.Build(Monitors(), _core.Displays.GetAdapters(), Environment.MachineName,
            Environment.OSVersion.VersionString);
        using var dlg = new SaveFileDialog
        {
            FileName = $"DisplayOS-{(full ? "teste-completo" : "diagnostico")}-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Texto (*.txt)|*.txt"
        };
        if (dlg.ShowDialog(_shell) != DialogResult.OK) return false;
        // Write errors are not caught, so they reach Handle's caller.
        System.IO.File.WriteAllText(dlg.FileName, text);
        return true;
    }

    /// <summary>
    /// Reads a string value under HKEY_LOCAL_MACHINE and trims it. A missing key, a value that is
    /// not a string, or any exception gives the "não informado" text instead.
    /// </summary>
    private static string Reg(string key, string value)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            return (k?.GetValue(value) as string)?.Trim() ?? "não informado";
        }
        catch { return "não informado"; }
    }

    /// <summary>
    /// Tells only whether the DLL can be loaded. The handle is freed at once, and any exception
    /// counts as not found.
    /// </summary>
    private static bool Native(string dll)
    {
        try
        {
            if (NativeLibrary.TryLoad(dll, out var h)) { NativeLibrary.Free(h); return true; }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Builds the full-test text: the machine, the adapters and the vendor tools, then each
    /// monitor's plans, diagnosis, DDC reading and measured rate, with progress events along the
    /// way. Busy covers the whole run and finally lowers it. On an exception the answer still
    /// carries the text written so far.
    /// </summary>
    private async Task<object> FullTest()
    {
        if (Busy) return new { ok = false, message = "Já tem um teste rodando." };
        SetBusy(true);
        var sb = new System.Text.StringBuilder();
        var summary = new List<object>();
        try
        {
            void Step(string s) => _shell.Ev("progress", new { message = s });

            Step("Lendo o computador…");
            sb.AppendLine("DISPLAYOS · TESTE COMPLETO (não muda nada no computador)");
            sb.AppendLine($"Versão do DisplayOS: {Version} · {DateTime.Now:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Windows: {Environment.OSVersion.VersionString} · {(Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits")}");
            sb.AppendLine($"Computador: {Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer")} {Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName")}");
            sb.AppendLine($"Processador: {Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")}");
            // Uses the GC's figure for available memory, in GiB with one decimal: 17,179,869,184
            // bytes prints as 16.
            sb.AppendLine($"Memória: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024:0.#} GB");
            string web;
            // Any exception while asking for the WebView2 runtime version is reported as the
            // runtime being absent.
            try { web = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch { web = "ausente"; }
            sb.AppendLine($"Motor da tela (WebView2): {web}");
            sb.AppendLine($"Licença: {(_core.License.Active ? "ativa" : _core.License.Expired ? "precisa confirmar" : "sem licença")}");
            sb.AppendLine();

            Step("Conferindo placas de vídeo e ferramentas das marcas…");
            var adapters = _core.Displays.GetAdapters();
            sb.AppendLine("PLACAS DE VÍDEO");
            foreach (var a in adapters)
                sb.AppendLine($"  • {a.Name}" + (a.DriverVersion == null ? "" : $" · driver {a.DriverVersion}" +
                    (a.DriverDate is DateTime d ? $" ({a.DriverDate:dd/MM/yyyy})" : "")) + (a.IsIndirect ? " · adaptador USB" : ""));
            // Each probe runs on a worker thread, and an exception from the NVAPI check counts as
            // not available.
            bool nv = await Task.Run(() => { try { return Nvapi.Available; } catch { return false; } });
            bool intel = await Task.Run(() => Native("ControlLib.dll"));
            bool amd = await Task.Run(() => Native("atiadlxx.dll"));
            sb.AppendLine($"Ferramenta NVIDIA (NVAPI): {(nv ? "disponível" : "não encontrada")}");
            sb.AppendLine($"Ferramenta Intel (IGCL): {(intel ? "disponível" : "não encontrada")}");
            sb.AppendLine($"Ferramenta AMD (ADL): {(amd ? "disponível" : "não encontrada")}");
            sb.AppendLine("Método universal (EDID no registro): sempre disponível, pede administrador");
            sb.AppendLine();

            var mons = Monitors();
            var lab = _core.Store.LoadLab();
            sb.AppendLine($"MONITORES: {mons.Count}");
            for (var i = 0; i < mons.Count; i++)
            {
                var m = mons[i];
                var ad = adapters.FirstOrDefault(a => a.Name == m.AdapterName);
                // Sizes are written as seen on screen, swapped for a vertical monitor, as in
                // Measure.
                int w = m.Vertical ? m.Height : m.Width;
                int h = m.Vertical ? m.Width : m.Height;
                Step($"Tela {i + 1} de {mons.Count}: {m.Name}…");

                sb.AppendLine($"[{i + 1}] {m.Name}{(m.Primary ? " (principal)" : "")}");
                sb.AppendLine($"  Conexão: {VideoPortDiagnostics.Describe(m.Connection)} · placa: {m.AdapterName}");
                sb.AppendLine($"  Modo: {w} × {h} a {m.Hz:0.##} Hz{(m.Rotation == 0 ? "" : $" · girada {m.Rotation}°")} · sinal {m.PixelRate / 1e6:0} MHz");
                sb.AppendLine($"  EDID: {(m.Edid is { Valid: true } e ? $"{e.MinVHz}–{e.MaxVHz} Hz, nativa {e.Native}" : "não lido")} · {m.Modes.Count} modos no Windows");

                var plan = ConnectionLimits.Plan(m, ad, false);
                var ext = ConnectionLimits.ExtremePlan(m, ad, false);
                var rep = LimitadorHz.Diagnosticar(m, ad, lab, UsesMonitorEdid(m), null);
                sb.AppendLine($"  Doutor: {LimitadorHz.NomeCategoria(rep.Verdict)} · {rep.Headline}");
                // Candidates[0] is read only when Possible is true, the same pairing the other
                // views use.
                sb.AppendLine($"  Destravar: {(plan.Possible ? $"até {plan.Candidates[0].Hz} Hz pelos métodos {string.Join(", ", plan.Methods.Select(ConnectionLimits.MethodLabel))}" : plan.Reason)}");
                if (m.Connection is ConnectionType.Hdmi or ConnectionType.DisplayPort)
                    sb.AppendLine($"  Modo extremo: {(ext.Possible ? $"até {ext.Candidates[0].Hz} Hz" : ext.Reason)}");

                // The DDC reading here is fresh and is not put into _ddc, so the monitor-control
                // page keeps its own cache.
                var r = await Task.Run(() => DisplayOS.App.Native.Ddc.Read(m));
                sb.AppendLine($"  Controle pelo cabo: {(r.Ok ? $"responde{(r.Caps.Model is string cm ? $" (modelo {cm})" : "")} · {string.Join(", ", r.Values.Select(kv => $"{kv.Key:X2}={kv.Value.Current}/{kv.Value.Max}"))}" : "não responde: " + r.Error)}");

                // This measurement passes 240 where Measure passes 400, and its result is not
                // added to the lab log.
                var v = await Task.Run(() => VBlankMeter.Measure(m.GdiName, 240));
                sb.AppendLine($"  Medido: {(v.Ok ? $"{v.Hz:0.00} Hz · variação {v.JitterMs:0.00} ms · {v.Missed} atrasos" : "não deu para medir: " + v.Error)}");
                sb.AppendLine();

                // measuredHz, unlockHz and extremeHz are null when the measurement failed or the
                // plan is not possible, so the page can tell missing values from zero.
                summary.Add(new { n = i + 1, name = m.Name, connection = VideoPortDiagnostics.Describe(m.Connection), hz = Math.Round(m.Hz, 2), measuredHz = v.Ok ? Math.Round(v.Hz, 2) : (double?)null, unlockHz = plan.Possible ? plan.Candidates[0].Hz : (int?)null, extremeHz = ext.Possible ? ext.Candidates[0].Hz : (int?)null, controlOk = r.Ok, verdict = LimitadorHz.NomeCategoria(rep.Verdict) });
            }

            _core.Log.Info("Teste completo feito");
            // Stored only on this success path, which is what makes a later full SaveReport
            // possible.
            _lastFullTest = sb.ToString();
            return new { ok = true, full = sb.ToString(), summary, tools = new { nvidia = nv, intel, amd } };
        }
        catch (Exception ex)
        {
            _core.Log.Error("Teste completo", ex);
            return new { ok = false, message = "O teste parou: " + ex.Message, full = sb.ToString() };
        }
        finally
        {
            SetBusy(false);
        }
    }

    private object Setting(JsonObject args)
    {
        // An unknown key changes nothing but still returns state.
        switch (Text(args, "key"))
        {
            case "startWithWindows":
                // The core applies this setting itself, while the other two are stored here and
                // saved.
                _core.SetStartWithWindows(Bool(args, "value"));
                break;
            case "minimizeToTray":
                _core.Settings.MinimizeToTray = Bool(args, "value");
                _core.SaveSettings();
                break;
            case "revertSeconds":
                var s = Int(args, "value");
                // Only 10, 15, 20 or 30 seconds are taken. Any other value, such as 25, leaves the
                // setting as it was.
                if (s is 10 or 15 or 20 or 30) { _core.Settings.RevertSeconds = s; _core.SaveSettings(); }
                break;
        }
        return State();
    }

    /// <summary>
    /// Written by the update verb and read by openUpdate. It stays null until an update check
    /// returns something.
    /// </summary>
    private LicenseService.UpdateInfo? _update;

    /// <summary>
    /// Starts from the display snapshot, applies each row the page sends, makes sure exactly one
    /// screen is primary, normalises the layout, and applies it only when it differs from a second
    /// snapshot. ApplyDisplaysAsync returns whether the change was applied and confirmed.
    /// </summary>
    private async Task<object?> ApplyDisplays(JsonObject args)
    {
        var mons = Monitors();
        var before = _core.Displays.Snapshot();
        if (args["items"] is JsonArray arr)
        {
            foreach (var row in arr.OfType<JsonObject>())
            {
                var m = before.FirstOrDefault(x => x.MonitorId == Text(row, "id"));
                var mon = mons.FirstOrDefault(x => x.Id == Text(row, "id"));
                // Rows whose id is not in the snapshot, or is not connected, are skipped without
                // an error.
                if (m == null || mon == null) continue;

                var w = Int(row, "w");
                var h = Int(row, "h");
                var hz = Int(row, "hz");
                var rotation = Int(row, "rotation");
                // A rotation outside the four right angles resets to 0.
                if (rotation is not (0 or 90 or 180 or 270)) rotation = 0;
                // Only something Windows itself lists: it is the resolution and rate the
                // connection has accepted before, so the switch cannot be a gamble.
                if (!OblaLin.ModeCatalog.Supports(mon, w, h, hz))
                    throw new InvalidOperationException($"{mon.Name}: {w} × {h} a {hz} Hz não está entre os modos que o Windows aceita nessa saída.");
                // A rotated mode's width and height belong to the way the screen already is.
                var asShown = rotation == 90 || rotation == 270;
                // Example: a row of 1080 × 1920 at 90 degrees is stored as 1920 × 1080.
                m.Width = asShown ? h : w;
                m.Height = asShown ? w : h;
                m.Hz = hz;
                m.Rotation = rotation;
                // A row without the primary flag clears it, so the primary follows the rows the
                // page sent.
                m.Primary = Bool(row, "primary");
            }
        }
        if (before.Count > 0)
        {
            // When no screen is primary, the first one in the snapshot becomes primary.
            if (!before.Any(m => m.Primary)) before[0].Primary = true;
        }
        // When several are primary, the first of them keeps the flag and every other screen loses
        // it.
        if (before.Count(m => m.Primary) > 1)
        {
            var p = before.First(m => m.Primary);
            foreach (var m in before) m.Primary = ReferenceEquals(m, p);
        }

        var desired = OblaLin.DisplayLayout.Normalize(before);
        // The comparison uses a second Snapshot call rather than before, whose entries were
        // changed above.
        var now = _core.Displays.Snapshot();
        bool any = desired.Any(d =>
        {
            var c = now.FirstOrDefault(m => m.MonitorId == d.MonitorId);
            // A display with no match in the new snapshot counts as a change.
            return c == null || c.Width != d.Width || c.Height != d.Height || c.Hz != d.Hz
                || c.Rotation != d.Rotation || c.Primary != d.Primary;
        });
        if (!any) return new { ok = true, message = "Nada mudou." };

        var reason = Text(args, "reason");
        // The reason goes to ApplyDisplaysAsync. The page may send none, and then the
        // manual-change label is used.
        if (reason.Length == 0) reason = "Mudança manual";
        bool applied = await _core.ApplyDisplaysAsync(desired, reason);
        return new
        {
            ok = applied,
            message = applied ? "Configuração aplicada e confirmada." : (_core.LastApplyError ?? "As telas voltaram para a configuração anterior.")
        };
    }

    private object OptimizePreview()
    {
        // Proposes BestMode for every monitor without applying anything. desired uses the same
        // keys ApplyDisplays reads (id, w, h, hz, rotation, primary), and changes lists only the
        // monitors whose mode would differ.
        var mons = Monitors();
        var before = _core.Displays.Snapshot();
        var changes = new List<object>();
        var target = new List<object>();
        foreach (var m in mons)
        {
            // First, not FirstOrDefault, so a monitor missing from the snapshot makes this throw.
            var d = before.First(x => x.MonitorId == m.Id);
            var native = OblaLin.ModeCatalog.BestMode(m);
            int nw = m.Vertical ? m.Height : m.Width;
            int nh = m.Vertical ? m.Width : m.Height;
            int nhz = d.Hz;
            if (native != null)
            {
                // The listed "from" rate is the live rate rounded, while the comparison uses the
                // snapshot's integer rate. Without a result from ModeCatalog.BestMode, the current
                // size and snapshot rate are kept. Nothing is applied here.
                if (native.Width != nw || native.Height != nh || native.Hz != d.Hz)
                {
                    changes.Add(new { name = m.Name, from = $"{nw} × {nh} a {m.Hz:0} Hz", to = $"{native.Width} × {native.Height} a {native.Hz} Hz" });
                }
                nw = native.Width;
                nh = native.Height;
                nhz = native.Hz;
            }
            target.Add(new { id = m.Id, w = nw, h = nh, hz = nhz, rotation = m.Rotation, primary = m.Primary });
        }
        return new { changes, desired = target };
    }

    /// <summary>
    /// Takes the first confirmed history entry whose reason starts with "Antes de", in the order
    /// LoadHistory returns them.
    /// </summary>
    private HistoryEntry? LastBefore() =>
        _core.Store.LoadHistory().FirstOrDefault(b => b.Confirmed && b.Reason.StartsWith("Antes de"));

    private object? RestoreInfo()
    {
        var b = LastBefore();
        // The "Antes de: " prefix is removed from the reason before it is shown.
        return b == null ? null : new { at = b.At.ToString("dd/MM 'às' HH:mm"), reason = b.Reason.Replace("Antes de: ", "") };
    }

    private async Task<object?> RestoreApply()
    {
        var b = LastBefore();
        if (b == null) return new { ok = false, message = "Ainda não há configuração anterior guardada." };
        // The stored displays are applied again through the same confirmed-apply path as a manual
        // change, under the restore reason.
        bool applied = await _core.ApplyDisplaysAsync(b.Displays, "Restaurar anterior");
        return new
        {
            ok = applied,
            message = applied ? "Configuração anterior restaurada." : (_core.LastApplyError ?? "Mantida a atual.")
        };
    }
}
