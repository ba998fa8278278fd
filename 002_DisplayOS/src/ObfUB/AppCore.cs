using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using DisplayOS.App.Native;
using OblaLin;

namespace ObfUB
{
    internal sealed class AppCore
    {
        #region Constants

        /// <summary>
        /// Per-user Run key, so no elevation is needed to toggle starting with Windows.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        #endregion

        #region Properties

        public static readonly string DataDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DisplayOS");
        public static readonly string LogDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DisplayOS", "registros");
        public DisplayService Displays { get; }
        public WindowService Windows { get; }

        public T049 Store { get; } = new T049(DataDir);
        public T052 Log { get; } = new T052(LogDir);
        public T139 License { get; }
        public T156 Unlock { get; }
        public List<T044> Profiles { get; private set; }
        public T045 Settings { get; private set; }

        public string? LastApplyError { get; private set; }

        #endregion

        #region Events

        public event System.Action? Changed;

        #endregion

        #region Constructors

        public AppCore()
        {
            Displays = new DisplayService(Log);
            Windows = new WindowService(Log);
            License = new T139(Store, Log);
            License.M0605();
            Unlock = new T156(this);
            Profiles = Store.M0081();
            Settings = Store.M0083();
            Log.M0089("DisplayOS iniciado");
            // A pending revert left by a process that exited mid-confirmation is undone before
            // anything else runs.
            RevertUnconfirmedChange();
        }

        #endregion

        #region Methods

        public void SaveProfiles() { Store.M0082(Profiles); Changed?.Invoke(); }
        public void SaveSettings() { Store.M0084(Settings); Changed?.Invoke(); }

        public T044 CaptureProfile(T044? existing, string name)
        {
            var monitors = Displays.GetMonitors();
            var profile = existing ?? new T044 { Name = name, Hotkey = NextFreeHotkey() };
            profile.Windows = Windows.Capture(monitors);
            profile.Displays = Displays.Snapshot();
            profile.UpdatedAt = System.DateTime.Now;
            if (existing == null) Profiles.Add(profile);
            SaveProfiles();
            return profile;
        }

        private int NextFreeHotkey()
        {
            // Hotkeys 1 to 9 only; returns 0 when all nine are taken.
            for (int n = 1; n <= 9; n++)
                if (!Profiles.Any(p => p.Hotkey == n)) return n;
            return 0;
        }

        public async Task<string> ApplyProfileAsync(T044 p)
        {
            // Paired in finally so EndApply runs even when applying throws.
            SmartWindows.BeginApply();
            try { return await ApplyProfileCoreAsync(p); }
            finally { SmartWindows.EndApply(); }
        }

        private async Task<string> ApplyProfileCoreAsync(T044 p)
        {
            var g = await License.M0606("perfis");
            if (g != null) return g;
            // Displays change before windows, because windows are placed on the monitor list read
            // afterwards.
            if (p.ApplyDisplays && p.Displays.Count > 0)
            {
                bool ok = await ApplyDisplaysAsync(p.Displays, "Perfil " + p.Name);
                if (!ok) return LastApplyError ?? "As telas voltaram para a configuração anterior. As janelas não foram mexidas.";
            }
            var monitors = Displays.GetMonitors();
            int opened = await Windows.LaunchAsync(p, monitors);
            // Gives newly launched windows 800 ms to appear before they are arranged.
            if (opened > 0) await Task.Delay(800);
            int moved = Windows.Arrange(p, monitors);
            // Counts distinct monitor ids used by the profile's windows that are not connected
            // now.
            int missing = p.Windows.Select(w => w.MonitorId).Distinct().Count(id => monitors.All(m => m.Id != id));
            // Runs on a worker thread; monitor control calls can block.
            var (gammaChanged, ddcIssue) = await Task.Run(() => ApplyMonitorControls(p, monitors));
            string msg = $"Perfil \"{p.Name}\": {moved} janela(s) no lugar";
            msg += opened > 0 ? $", {opened} aberta(s)" : ""; msg += gammaChanged > 0 ? $", {gammaChanged} monitor(es) com brilho/entrada ajustados" : "";
            msg += ".";
            if (ddcIssue != null) msg += " " + ddcIssue;
            if (missing > 0) msg += $" {missing} monitor(es) do perfil não está(ão) ligado(s) agora.";
            return msg;
        }

        private (int gammaChanged, string? ddcIssue) ApplyMonitorControls(T044 p, IReadOnlyList<T039> monitors)
        {
            int gammaChanged = 0;
            var ddcIssues = new List<string>();
            // Without the license feature, monitor controls are skipped silently.
            if (!License.M0607("perfis")) return (0, null);
            foreach (var c in p.Controls.Where(c => !c.IsEmpty))
            {
                var m = monitors.FirstOrDefault(x => x.Id == c.MonitorId);
                if (m == null) continue;
                var dev = T198.Read(m);
                // An unreadable monitor is reported as not responding, and none of its controls
                // are written.
                if (!dev.Ok) { ddcIssues.Add(m.Name); continue; }
                bool wroteSomething = false, controlFailed = false;

                void ApplyVcp(byte code, int? value)
                {
                    // A value is written only when the monitor reports a current value for that
                    // code. It is passed through M0060 with the reported maximum.
                    if (value is not int v || !dev.Values.TryGetValue(code, out var current)) return;
                    if (T198.M0724(m, code, T033.M0060(v, current.Max)) == null) wroteSomething = true; else controlFailed = true;
                }

                // VCP codes: 16 (0x10) brightness, 18 (0x12) contrast, 98 (0x62) volume, 20 (0x14)
                // preset.
                ApplyVcp(16, c.Brightness);
                ApplyVcp(18, c.Contrast);
                ApplyVcp(98, c.Volume);
                if (c.Preset is int pr && T033.M0059(20, pr, 0, dev.Caps.M0063(20))) { if (T198.M0724(m, 20, pr) == null) wroteSomething = true; else controlFailed = true; }
                // Only the low byte is compared, and nothing is written when the input already
                // matches.
                if (c.Input is int inp && dev.Values.TryGetValue(96, out var iv) && (iv.Current & 0xFF) != (inp & 0xFF)) {
                    var capsIn = dev.Caps.M0063(96); // Input Select (0x60)
                    // An empty capability list is passed as null.
                    if (T033.M0059(96, inp, 0, capsIn.Count > 0 ? capsIn : null)) { if (T198.M0724(m, 96, inp) == null) wroteSomething = true; else controlFailed = true; }
                }
                // One monitor can count as changed and also be listed as failing when only some
                // writes succeed.
                if (wroteSomething) gammaChanged++;
                if (controlFailed) ddcIssues.Add(m.Name);
            }
            if (ddcIssues.Count > 0) Log.M0089("Perfil " + p.Name + ": controle do monitor falhou em " + string.Join(", ", ddcIssues));
            return (gammaChanged, ddcIssues.Count > 0 ? "Não respondeu ao controle: " + string.Join(", ", ddcIssues) + "." : null);
        }

        public async Task<bool> ApplyDisplaysAsync(IReadOnlyList<T043> to, string reason, IReadOnlyList<T043>? revertTo = null)
        {
            LastApplyError = null;
            // Does not wait: a second change is refused while one is still awaiting confirmation.
            if (!_applyGate.Wait(0)) { LastApplyError = "Já tem uma mudança de tela esperando confirmação."; return false; }
            try
            {
                var before = revertTo?.ToList() ?? Displays.Snapshot();
                if (before.Count == 0) { LastApplyError = "O Windows não informou as telas agora. Tente de novo em alguns segundos."; return false; }
                // Saved before applying so that a crash during confirmation can be undone at the
                // next start.
                Settings.PendingRevertJson = System.Text.Json.JsonSerializer.Serialize(before, T049.Json);
                SaveSettings();
                string? err = Displays.Apply(to);
                if (err != null) { Log.M0090(reason + ": " + err); LastApplyError = err; ClearPendingRevert(); return false; }
                var issues = Displays.Verify(to);
                bool keep;
                try { keep = await Confirmer(Settings.RevertSeconds, issues, reason); }
                catch (System.Exception e) { Log.M0090("Confirmar telas", e); keep = false; }
                if (!keep)
                {
                    string? revert = Displays.Apply(before);
                    Log.M0089(reason + ": não confirmado, voltei para a anterior (" + (revert ?? "ok") + ")");
                    // The pending revert is kept when reverting fails, so the next start tries it
                    // again.
                    if (revert != null) LastApplyError = "Não consegui voltar sozinho (" + revert + "). Aperte Ctrl + Alt + Shift + R para voltar à última configuração confirmada.";
                    else ClearPendingRevert();
                    Store.M0086(new T051 { Reason = reason + " (desfeito)", Displays = to.ToList() });
                    return false;
                }
                ClearPendingRevert();
                // Records what Windows actually applied rather than the requested layout.
                var now = Displays.Snapshot();
                Settings.LastConfirmedDisplaysJson = System.Text.Json.JsonSerializer.Serialize(now, T049.Json);
                SaveSettings();
                Store.M0086(new T051 { Reason = reason, Displays = now, Confirmed = true });
                Store.M0086(new T051 { Reason = "Antes de: " + reason, Displays = before, Confirmed = true });
                Log.M0089(reason + ": confirmado");
                return true;
            }
            finally { _applyGate.Release(); }
        }

        private void ClearPendingRevert()
        {
            if (Settings.PendingRevertJson != null) { Settings.PendingRevertJson = null; SaveSettings(); }
        }

        public void RevertUnconfirmedChange()
        {
            string? raw = Settings.PendingRevertJson;
            if (string.IsNullOrEmpty(raw)) return;
            try
            {
                var before = System.Text.Json.JsonSerializer.Deserialize<List<T043>>(raw, T049.Json);
                if (before is { Count: > 0 }) { string? revert = Displays.Apply(before); Log.M0089("Mudança sem confirmação encontrada: voltando (" + (revert ?? "ok") + ")"); }
            }
            catch (System.Exception e) { Log.M0090("Voltar mudança sem confirmação", e); }
            Settings.PendingRevertJson = null;
            SaveSettings();
        }

        public string RestoreLastConfirmed()
        {
            if (string.IsNullOrEmpty(Settings.LastConfirmedDisplaysJson)) return "Ainda não há configuração confirmada salva.";
            // Null JSON yields an empty list.
            var telas = System.Text.Json.JsonSerializer.Deserialize<List<T043>>(Settings.LastConfirmedDisplaysJson, T049.Json) ?? new List<T043>();
            string? err = Displays.Apply(telas);
            Log.M0089("Emergência: " + (err ?? "voltou para a última confirmada"));
            return err ?? "Telas de volta para a última configuração confirmada.";
        }

        public void SetStartWithWindows(bool on)
        {
            using Microsoft.Win32.RegistryKey? k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (k == null) return;
            // The path is quoted so spaces in it survive.
            if (on) k.SetValue("DisplayOS", "\"" + System.Environment.ProcessPath + "\" --bandeja");
            else k.DeleteValue("DisplayOS", false);
            Settings.StartWithWindows = on;
            SaveSettings();
        }

        /// <summary>
        /// Replaceable. The default shows a modal dialog and completes synchronously.
        /// </summary>
        public System.Func<int, List<string>, string, Task<bool>> Confirmer { get; set; } = (secs, problems, _) =>
        {
            using var d = new T179(secs, problems);
            return Task.FromResult(d.ShowDialog() == System.Windows.Forms.DialogResult.OK);
        };

        private readonly System.Threading.SemaphoreSlim _applyGate = new(1, 1);
        public bool ApplyPending => _applyGate.CurrentCount == 0;
        /// <summary>
        /// Callers that take the gate this way must pair it with ExitApply.
        /// </summary>
        public bool TryEnterApply() => _applyGate.Wait(0);
        public void ExitApply() => _applyGate.Release();

        #endregion
    }
}
