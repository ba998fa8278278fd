/*
 * Central application object that loads profiles and settings from a data folder, applies display
 * layouts, window placement and monitor controls for a profile, and persists the results. A
 * display change is guarded by one semaphore and saves the previous layout as a pending revert
 * before it is applied. The change is kept only if the Confirmer callback accepts it; otherwise it
 * is rolled back. Any pending revert left in settings is applied again on the next start, from the
 * constructor. Profiles and settings are written through DataStore, and Changed is raised after
 * each save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using DisplayOS.App.Native;
using OblaLin;
using DisplayOS.Core;
using DisplayOS.Licensing;

namespace DisplayOS
{
    internal sealed class AppCore
    {
        #region Constants

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        #endregion

        #region Properties

        /// <summary>
        /// Profiles and settings live under the roaming application data folder, while logs go to
        /// the local one.
        /// </summary>
        public static readonly string DataDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DisplayOS");
        public static readonly string LogDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DisplayOS", "registros");
        public DisplayService Displays { get; }
        public WindowService Windows { get; }

        /// <summary>
        /// Store and Log are initialised by property initialisers, which run before the constructor
        /// body, so the services created there can already receive Log.
        /// </summary>
        public DataStore Store { get; } = new DataStore(DataDir);
        public AppLog Log { get; } = new AppLog(LogDir);
        public LicenseService License { get; }
        public UnlockService Unlock { get; }
        public List<Profile> Profiles { get; private set; }
        public Settings Settings { get; private set; }

        /// <summary>
        /// Reset at the start of each ApplyDisplaysAsync call and set only by it; callers read it
        /// after a false result.
        /// </summary>
        public string? LastApplyError { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised after every profile or settings save, including the saves done inside display
        /// application.
        /// </summary>
        public event System.Action? Changed;

        #endregion

        #region Constructors

        public AppCore()
        {
            Displays = new DisplayService(Log);
            Windows = new WindowService(Log);
            License = new LicenseService(Store, Log);
            License.WarmUpBuild();
            Unlock = new UnlockService(this);
            Profiles = Store.LoadProfiles();
            Settings = Store.LoadSettings();
            Log.Info("DisplayOS iniciado");
            // Must come after LoadSettings, since it reads PendingRevertJson from the loaded
            // settings to undo a display change that was never confirmed before the last exit.
            RevertUnconfirmedChange();
        }

        #endregion

        #region Methods

        public void SaveProfiles() { Store.SaveProfiles(Profiles); Changed?.Invoke(); }
        public void SaveSettings() { Store.SaveSettings(Settings); Changed?.Invoke(); }

        /// <summary>
        /// Updates an existing profile in place, in which case name is ignored, or creates one with
        /// the next free hotkey. Windows are captured against the current monitor list and displays
        /// are snapshotted, then all profiles are saved.
        /// </summary>
        public Profile CaptureProfile(Profile? existing, string name)
        {
            var monitors = Displays.GetMonitors();
            var profile = existing ?? new Profile { Name = name, Hotkey = NextFreeHotkey() };
            profile.Windows = Windows.Capture(monitors);
            profile.Displays = Displays.Snapshot();
            profile.UpdatedAt = System.DateTime.Now;
            if (existing == null) Profiles.Add(profile);
            SaveProfiles();
            return profile;
        }

        /// <summary>
        /// Returns the lowest hotkey from 1 to 9 not used by any profile; for used keys 1, 2 and 4
        /// it returns 3, and when all nine are taken it returns 0.
        /// </summary>
        private int NextFreeHotkey()
        {
            for (int n = 1; n <= 9; n++)
                if (!Profiles.Any(p => p.Hotkey == n)) return n;
            return 0;
        }

        /// <summary>
        /// The finally block guarantees EndApply pairs with BeginApply even when applying throws.
        /// </summary>
        public async Task<string> ApplyProfileAsync(Profile p)
        {
            SmartWindows.BeginApply();
            try { return await ApplyProfileCoreAsync(p); }
            finally { SmartWindows.EndApply(); }
        }

        private async Task<string> ApplyProfileCoreAsync(Profile p)
        {
            // A non-null authorisation result is a message for the user and is returned instead of
            // applying anything.
            var g = await License.AuthorizeAsync("perfis");
            if (g != null) return g;
            // Displays are changed first and monitors are re-read afterwards, so launching and
            // arranging use the new layout; a rejected or failed display change stops before any
            // window is touched.
            if (p.ApplyDisplays && p.Displays.Count > 0)
            {
                bool ok = await ApplyDisplaysAsync(p.Displays, "Perfil " + p.Name);
                if (!ok) return LastApplyError ?? "As telas voltaram para a configuração anterior. As janelas não foram mexidas.";
            }
            var monitors = Displays.GetMonitors();
            int opened = await Windows.LaunchAsync(p, monitors);
            // Gives just-launched programs 800 ms before Arrange runs; skipped when nothing was
            // opened.
            if (opened > 0) await Task.Delay(800);
            int moved = Windows.Arrange(p, monitors);
            // Counts distinct monitor ids used by the profile's windows that are not connected
            // now: windows on ids A, A and B with only A present give 1.
            int missing = p.Windows.Select(w => w.MonitorId).Distinct().Count(id => monitors.All(m => m.Id != id));
            // Run on the thread pool because it does a DDC read and several writes per monitor.
            var (gammaChanged, ddcIssue) = await Task.Run(() => ApplyMonitorControls(p, monitors));
            string msg = $"Perfil \"{p.Name}\": {moved} janela(s) no lugar";
            msg += opened > 0 ? $", {opened} aberta(s)" : ""; msg += gammaChanged > 0 ? $", {gammaChanged} monitor(es) com brilho/entrada ajustados" : "";
            msg += ".";
            if (ddcIssue != null) msg += " " + ddcIssue;
            if (missing > 0) msg += $" {missing} monitor(es) do perfil não está(ão) ligado(s) agora.";
            return msg;
        }

        /// <summary>
        /// A monitor counts in gammaChanged once if at least one write succeeded, and it is listed
        /// as an issue if it could not be read or any write failed, so one monitor can appear in
        /// both.
        /// </summary>
        private (int gammaChanged, string? ddcIssue) ApplyMonitorControls(Profile p, IReadOnlyList<MonitorInfo> monitors)
        {
            int gammaChanged = 0;
            var ddcIssues = new List<string>();
            if (!License.HasGrant("perfis")) return (0, null);
            foreach (var c in p.Controls.Where(c => !c.IsEmpty))
            {
                var m = monitors.FirstOrDefault(x => x.Id == c.MonitorId);
                if (m == null) continue;
                var dev = Ddc.Read(m);
                // A failed read skips every control for that monitor.
                if (!dev.Ok) { ddcIssues.Add(m.Name); continue; }
                bool wroteSomething = false, controlFailed = false;

                void ApplyVcp(byte code, int? value)
                {
                    // A value is written only when the monitor reports a current value for that
                    // code. It is passed through ValueForPercent with the reported maximum.
                    if (value is not int v || !dev.Values.TryGetValue(code, out var current)) return;
                    // Ddc.Set returns null on success and anything else counts as a failure.
                    if (Ddc.Set(m, code, VcpCodes.ValueForPercent(v, current.Max)) == null) wroteSomething = true; else controlFailed = true;
                }

                ApplyVcp(16, c.Brightness);
                ApplyVcp(18, c.Contrast);
                ApplyVcp(98, c.Volume);
                if (c.Preset is int pr && VcpCodes.AcceptsValue(20, pr, 0, dev.Caps.Values(20))) { if (Ddc.Set(m, 20, pr) == null) wroteSomething = true; else controlFailed = true; }
                // Only the low bytes are compared, and the input is written only when it differs
                // from the current one.
                if (c.Input is int inp && dev.Values.TryGetValue(96, out var iv) && (iv.Current & 0xFF) != (inp & 0xFF)) {
                    var capsIn = dev.Caps.Values(96); // Input Select (0x60)
                    if (VcpCodes.AcceptsValue(96, inp, 0, capsIn.Count > 0 ? capsIn : null)) { if (Ddc.Set(m, 96, inp) == null) wroteSomething = true; else controlFailed = true; }
                }
                if (wroteSomething) gammaChanged++;
                if (controlFailed) ddcIssues.Add(m.Name);
            }
            if (ddcIssues.Count > 0) Log.Info("Perfil " + p.Name + ": controle do monitor falhou em " + string.Join(", ", ddcIssues));
            return (gammaChanged, ddcIssues.Count > 0 ? "Não respondeu ao controle: " + string.Join(", ", ddcIssues) + "." : null);
        }

        /// <summary>
        /// Returns true only when the change was applied and confirmed. revertTo replaces the live
        /// snapshot as the layout to return to.
        /// </summary>
        public async Task<bool> ApplyDisplaysAsync(IReadOnlyList<MonitorPlacement> to, string reason, IReadOnlyList<MonitorPlacement>? revertTo = null)
        {
            LastApplyError = null;
            // Non-blocking: if another apply, or a caller of TryEnterApply, holds the gate, this
            // fails at once instead of waiting.
            if (!_applyGate.Wait(0)) { LastApplyError = "Já tem uma mudança de tela esperando confirmação."; return false; }
            try
            {
                var before = revertTo?.ToList() ?? Displays.Snapshot();
                if (before.Count == 0) { LastApplyError = "O Windows não informou as telas agora. Tente de novo em alguns segundos."; return false; }
                // Persisted before applying so that, if the process dies while waiting for
                // confirmation, the constructor reverts to this layout on the next start.
                Settings.PendingRevertJson = System.Text.Json.JsonSerializer.Serialize(before, DataStore.Json);
                SaveSettings();
                string? err = Displays.Apply(to);
                if (err != null) { Log.Error(reason + ": " + err); LastApplyError = err; ClearPendingRevert(); return false; }
                var issues = Displays.Verify(to);
                bool keep;
                // An exception from the confirmation callback is treated as a rejection, so the
                // layout is rolled back.
                try { keep = await Confirmer(Settings.RevertSeconds, issues, reason); }
                catch (System.Exception e) { Log.Error("Confirmar telas", e); keep = false; }
                if (!keep)
                {
                    string? revert = Displays.Apply(before);
                    Log.Info(reason + ": não confirmado, voltei para a anterior (" + (revert ?? "ok") + ")");
                    // When the rollback fails, PendingRevertJson is left set so the next start
                    // tries the revert again.
                    if (revert != null) LastApplyError = "Não consegui voltar sozinho (" + revert + "). Aperte Ctrl + Alt + Shift + R para voltar à última configuração confirmada.";
                    else ClearPendingRevert();
                    // The rejected target is still recorded in history, marked as undone and not
                    // confirmed.
                    Store.AddHistory(new HistoryEntry { Reason = reason + " (desfeito)", Displays = to.ToList() });
                    return false;
                }
                ClearPendingRevert();
                // The confirmed layout is re-read from the system rather than taken from the
                // requested placements, and it becomes the emergency restore point.
                var now = Displays.Snapshot();
                Settings.LastConfirmedDisplaysJson = System.Text.Json.JsonSerializer.Serialize(now, DataStore.Json);
                SaveSettings();
                Store.AddHistory(new HistoryEntry { Reason = reason, Displays = now, Confirmed = true });
                Store.AddHistory(new HistoryEntry { Reason = "Antes de: " + reason, Displays = before, Confirmed = true });
                Log.Info(reason + ": confirmado");
                return true;
            }
            finally { _applyGate.Release(); }
        }

        private void ClearPendingRevert()
        {
            if (Settings.PendingRevertJson != null) { Settings.PendingRevertJson = null; SaveSettings(); }
        }

        /// <summary>
        /// Any pending value is cleared even when deserialising or applying it throws, so a bad
        /// entry is not retried on every start.
        /// </summary>
        public void RevertUnconfirmedChange()
        {
            string? raw = Settings.PendingRevertJson;
            if (string.IsNullOrEmpty(raw)) return;
            try
            {
                var before = System.Text.Json.JsonSerializer.Deserialize<List<MonitorPlacement>>(raw, DataStore.Json);
                if (before is { Count: > 0 }) { string? revert = Displays.Apply(before); Log.Info("Mudança sem confirmação encontrada: voltando (" + (revert ?? "ok") + ")"); }
            }
            catch (System.Exception e) { Log.Error("Voltar mudança sem confirmação", e); }
            Settings.PendingRevertJson = null;
            SaveSettings();
        }

        /// <summary>
        /// Applies the last confirmed layout directly, without the gate, a confirmation or a
        /// pending revert, and returns either the apply error or a success message.
        /// </summary>
        public string RestoreLastConfirmed()
        {
            if (string.IsNullOrEmpty(Settings.LastConfirmedDisplaysJson)) return "Ainda não há configuração confirmada salva.";
            var telas = System.Text.Json.JsonSerializer.Deserialize<List<MonitorPlacement>>(Settings.LastConfirmedDisplaysJson, DataStore.Json) ?? new List<MonitorPlacement>();
            string? err = Displays.Apply(telas);
            Log.Info("Emergência: " + (err ?? "voltou para a última confirmada"));
            return err ?? "Telas de volta para a última configuração confirmada.";
        }

        public void SetStartWithWindows(bool on)
        {
            using Microsoft.Win32.RegistryKey? k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            // If the Run key cannot be opened, the setting is left unchanged.
            if (k == null) return;
            // Registers the quoted process path with the --bandeja argument; disabling removes the
            // value without throwing if it is absent.
            if (on) k.SetValue("DisplayOS", "\"" + System.Environment.ProcessPath + "\" --bandeja");
            else k.DeleteValue("DisplayOS", false);
            Settings.StartWithWindows = on;
            SaveSettings();
        }

        /// <summary>
        /// Receives the countdown seconds, the verification problems and the reason; the default
        /// shows a modal dialog and ignores the reason. It can be replaced, for example with a
        /// non-interactive confirmation.
        /// </summary>
        public System.Func<int, List<string>, string, Task<bool>> Confirmer { get; set; } = (secs, problems, _) =>
        {
            using var d = new ConfirmChangeDialog(secs, problems);
            return Task.FromResult(d.ShowDialog() == System.Windows.Forms.DialogResult.OK);
        };

        private readonly System.Threading.SemaphoreSlim _applyGate = new(1, 1);
        /// <summary>
        /// True while any apply, or an outside holder of the gate, is in progress. Every successful
        /// TryEnterApply must be paired with ExitApply, or all later display changes fail
        /// immediately.
        /// </summary>
        public bool ApplyPending => _applyGate.CurrentCount == 0;
        public bool TryEnterApply() => _applyGate.Wait(0);
        public void ExitApply() => _applyGate.Release();

        #endregion
    }
}
