/*
 * Raises a monitor's refresh rate by trying each candidate timing from a plan through each unlock
 * method: the NVIDIA or AMD driver, the Intel tool, or an EDID override written to the Windows
 * registry with one administrator session. A method installs the timing, the display layout is
 * switched and must be confirmed, and the first mode that stays is saved. Saved unlock records are
 * shared state: BuildWithLearnedModes and RestoreExtraAndInstall read them to rebuild EDIDs,
 * GrantAsync replaces them, and RollbackAsync removes them only after the undo succeeds. Every
 * path that installs something but does not keep it reapplies the earlier layout and discards the
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DisplayOS.App.Native;
using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using DisplayOS.Core.Plataforma;
using DisplayOS.Core.Unlock;
using OblaLin;

namespace DisplayOS;

/// <summary>
/// Desbloqueio de frequência por monitor, com a mesma escada de métodos do laboratório.
/// </summary>
sealed class UnlockService(AppCore core)
{
    /// <summary>
    /// Gives access to the license, the unlock and lab store, the display API, the settings and the
    /// confirmation prompt used throughout.
    /// </summary>
    readonly AppCore _core = core;
    AppLog Log => _core.Log;

    /// <summary>Instala <paramref name="timing"/> pelo método <paramref name="m"/>; devolve o erro ou null.</summary>
    async Task<string?> BuildAndInstall(UnlockMethod m, MonitorInfo v, DisplayTiming timing, byte[]? edid, EdidOverride.Session? admin)
    {
        // A non-null result from AuthorizeAsync is an error message, so it is returned as the
        // install error and no method runs.
        if (!_core.License.HasGrant("destravar", v.Id))
        {
            var license = await _core.License.AuthorizeAsync("destravar", v.Id);
            if (license != null) return license;
        }

        switch (m)
        {
            case UnlockMethod.Nvidia:
                // Nvapi.Try leaves the mode in the driver's test state; UnlockAsync saves it or
                // reverts it after asking for confirmation.
                return await Task.Run(() => Nvapi.Available ? Nvapi.Try(v.GdiName, timing)
                    : "Driver NVIDIA não encontrado.");

            case UnlockMethod.Amd:
                return await Task.Run(() => Adl.Apply(v.GdiName, timing));

            case UnlockMethod.Intel:
                // O EDID no registro do Windows tem prioridade sobre a ferramenta da Intel.
                if (edid == null) return "Sem o EDID do monitor não dá para usar a ferramenta da Intel.";
                // Returning an error here makes UnlockAsync mark the Intel method as failed for
                // the whole run.
                if (EdidOverride.HasOverride(v.Id)) return "Já existe um EDID no registro do Windows, que tem prioridade sobre a ferramenta da Intel.";
                // The tool receives the full EDID with earlier Intel unlocks added, not only the
                // new mode; a build error skips the install through the ?? operator.
                var (nw, ew) = BuildWithLearnedModes(edid, v, m, timing);
                return ew ?? await Task.Run(() => Igcl.Override(v.TargetId, nw!));

            // Covers every method not listed above, including EdidOverride. The EDID, the admin
            // session and the registry path are checked in that order, and the first one missing
            // gives the message.
            default:
                if (edid == null) return "Não consegui ler o EDID do monitor no registro do Windows.";
                if (admin == null) return "Sem permissão de administrador.";
                var path = EdidOverride.PathOf(v.Id);
                if (path == null) return "Não achei este monitor no registro do Windows.";
                var (nb, eb) = BuildWithLearnedModes(edid, v, m, timing);
                return eb ?? await admin.Apply(path, nb!);
        }
    }

    /// <summary>
    /// Soma ao EDID os modos já destravados neste monitor pelo mesmo método em outras
    /// resoluções e, por fim, o modo novo. Se a frequência nova não couber junto, o
    /// motivo vai para esta mesma tentativa.
    /// </summary>
    (byte[]? Edid, string? Error) BuildWithLearnedModes(byte[] edid, MonitorInfo v, UnlockMethod m,
        DisplayTiming atual)
    {
        // The EDID is built step by step, and each AddMode result becomes the input of the next
        // call.
        var edidAtual = edid;
        // Only records for the same monitor and method at another resolution are added. A record
        // at the new mode's resolution is left out because the new timing replaces it. For
        // example, with 1920 × 1080 at 144 Hz already saved and 2560 × 1440 at 120 Hz being
        // tested, the EDID gets both modes; testing 1920 × 1080 at 165 Hz skips the 144 Hz record.
        foreach (var o in _core.Store.LoadUnlocks().Where(o => o.MonitorId == v.Id && o.Method == m
            && o.Timing != null
            && (o.Width != atual.HActive || o.Height != atual.VActive)))
        {
            var (built, error) = EdidEditor.AddMode(edidAtual, o.Timing!);
            // The first saved mode that does not fit stops the whole build, and the message names
            // its Hz, so no partial EDID is returned.
            if (error != null)
                return (null, $"Não coube junto com o modo de {o.Hz} Hz já destravado: {error}");
            edidAtual = built!;
        }
        // The new mode goes in last, on top of every saved mode that fit.
        return EdidEditor.AddMode(edidAtual, atual);
    }

    /// <param name="edid">EDID já lido do monitor; se faltar, é lido de novo.</param>
    async Task<string?> DiscardAsync(UnlockMethod m, MonitorInfo v, DisplayTiming timing, EdidOverride.Session? admin, byte[]? edid = null, bool revertTest = true)
    {
        // A null det means the undo worked. With revertTest, NVIDIA leaves its test state and
        // deletes the mode, and the result is null whatever Delete returns. Without it, which
        // GrantAsync uses for old saved modes, Delete's result is returned. For Intel, the saved
        // Intel modes are reinstalled; the mode under test is not saved yet, so it drops out.
        var det = m switch
        {
            UnlockMethod.Nvidia => await Task.Run(() =>
            {
                if (revertTest) { Nvapi.Revert(v.GdiName); Nvapi.Delete(v.GdiName, timing); return null; }
                return Nvapi.Delete(v.GdiName, timing);
            }),
            UnlockMethod.Amd => await Task.Run(() => Adl.Remove(v.GdiName, timing)),
            UnlockMethod.Intel => await Task.Run(() => RestoreExtraAndInstall(v, edid, null)),
            _ => admin != null && EdidOverride.PathOf(v.Id) is { } path
                ? await admin.Discard(path)
                : "sem sessão de administrador",
        };
        // A success is logged as "ok".
        Log.Info($"Descartar teste {m} em {v.GdiName}: {det ?? "ok"}");
        return det;
    }

    /// <summary>
    /// O que deve continuar instalado pela ferramenta da Intel: o EDID original mais todas
    /// as outras frequências ainda destravadas. <paramref name="leaving"/> marca, dentre as
    /// gravadas, as que estão saindo.
    /// </summary>
    string? RestoreExtraAndInstall(MonitorInfo m, byte[]? edid, Func<UnlockRecord, bool>? leaving)
    {
        // Saved Intel modes of this monitor that have a timing, minus those that leaving marks. A
        // null leaving keeps all of them.
        var keep = _core.Store.LoadUnlocks()
            .Where(o => o.MonitorId == m.Id && o.Method == UnlockMethod.Intel && o.Timing != null
                     && (leaving == null || !leaving(o))).ToList();
        // Without an EDID from the caller, it is read again from the display.
        edid ??= _core.Displays.ReadEdidBytes(m.Id);
        // With nothing left to keep or no EDID to build on, the Intel override is removed
        // completely.
        if (keep.Count == 0 || edid == null)
            return Igcl.Undo(m.TargetId);
        var nb = edid;
        foreach (var o in keep)
        {
            var (built, e) = EdidEditor.AddMode(nb!, o.Timing!);
            // If any kept mode no longer fits, the override is removed completely rather than
            // installing only part of the set.
            if (e != null) return Igcl.Undo(m.TargetId);
            nb = built;
        }
        return Igcl.Override(m.TargetId, nb!);
    }

    /// <summary>
    /// Returns hz only if the monitor lists that exact Hz at the resolution in either orientation.
    /// For example, for 2560 × 1440 at 165, a listed 1440 × 2560 at 165 also counts. Otherwise it
    /// returns null.
    /// </summary>
    static int? GrantedHz(MonitorInfo? m, int w, int h, int hz)
    {
        if (m == null || !m.Modes.Any(x => (x.Width == w && x.Height == h || x.Width == h && x.Height == w) && x.Hz == hz)) return null;
        return hz;
    }

    /// <summary>
    /// Tenta destravar a maior frequência acima da atual. Para na primeira
    /// que você confirma.
    /// </summary>
    public async Task<Outcome> UnlockAsync(MonitorInfo v, RefreshUnlockAnalysis plan, Action<string> status)
    {
        // Same license check as BuildAndInstall, run once before any screen change.
        if (!_core.License.HasGrant("destravar", v.Id))
        {
            var license = await _core.License.AuthorizeAsync("destravar", v.Id);
            if (license != null) return new(false, license, null);
        }
        // May be null; the methods that need the EDID then fail one by one with their own message.
        var edid = _core.Displays.ReadEdidBytes(v.Id);
        // Captura das telas para voltar quando nada ficar.
        var before = _core.Displays.Snapshot();
        // Used in the success and failure messages and saved as BeforeHz for RollbackAsync.
        var beforeHz = plan.CurrentMaxHz;
        // A method added here is skipped for every later candidate, not only the current one.
        var failed = new HashSet<UnlockMethod>();
        var declined = false; // o driver chegou a oferecer e você disse "não"
        // Keeps the last reason per method; the final failure message lists them.
        var methodAttempts = new Dictionary<UnlockMethod, string>();
        EdidOverride.Session? admin = null; // uma UAC para o teste inteiro
        // Used only to fill the GPU and driver fields of the lab records.
        var adapter = _core.Displays.GetAdapters().FirstOrDefault(x => x.Name == v.AdapterName);
        try
        {
            // A decline moves on to the next candidate with every method not yet failed. Any other
            // outcome tries the next method on the same candidate.
            foreach (var cand in plan.Candidates)
            {
                foreach (var method in plan.Methods)
                {
                    if (failed.Contains(method)) continue;
                    // The UAC prompt appears only when the registry method is first reached. If it
                    // fails, that method is failed for the rest of the run.
                    if (method == UnlockMethod.EdidOverride && admin == null)
                    {
                        status("Pedindo permissão de administrador ao Windows (uma vez para o teste inteiro)…");
                        var (s, adminError) = await EdidOverride.Session.StartAsync(Log);
                        admin = s;
                        if (admin == null)
                        {
                            failed.Add(method); methodAttempts[method] = adminError ?? "sem permissão de administrador";
                            Log.Info("Universal: " + adminError); continue;
                        }
                    }
                    status($"Testando {cand.Hz} Hz pelo método {ConnectionLimits.MethodLabel(method)}…");
                    Log.Info($"Destravar {v.Name}: {cand.Timing} por {method}");
                    var installed = false; // só cabe restaurar se algo foi alterado de fato
                    var kept = false;
                    var refused = false; // o driver não ofereceu o modo depois de instalar
                    var applyErr = false; // a troca das telas falhou neste Hz
                    // Registra cada tentativa no laboratório.
                    void Record(TestOutcome lv, string det, DisplayOS.App.Native.VBlankResult? meas = null)
                    {
                        // A failure to save a lab record is only logged, so it cannot stop the
                        // test.
                        try
                        {
                            _core.Store.AddLab(new LabTestResult
                            {
                                MonitorId = v.Id, Monitor = v.Name,
                                Gpu = adapter?.Name ?? v.AdapterName, Driver = adapter?.DriverVersion,
                                Connection = VideoPortDiagnostics.Describe(v.Connection),
                                Width = plan.Width, Height = plan.Height,
                                Hz = cand.Hz, ClockMHz = (int)Math.Round(cand.Timing.PixelClockHz / 1e6),
                                Method = method, Outcome = lv, Detail = det,
                                MeasuredHz = meas?.Ok == true ? Math.Round(meas.Hz, 2) : null,
                                JitterMs = meas?.Ok == true ? Math.Round(meas.JitterMs, 2) : null,
                            });
                        }
                        catch (Exception ex) { Log.Error("Laboratório: gravar tentativa", ex); }
                    }
                    try
                    {
                        var err = await BuildAndInstall(method, v, cand.Timing, edid, admin);
                        if (err != null)
                        {
                            Log.Info($"  método {method} não serviu: {err}");
                            methodAttempts[method] = err;
                            Record(TestOutcome.MetodoFalhou, err);
                            // Marking the mode as installed makes the finally block run the
                            // discard even though the method failed.
                            if (method == UnlockMethod.EdidOverride && err.Contains("reiniciar o computador"))
                                installed = true; // gravou no caminho do filtro; volta com Discard
                            failed.Add(method);
                            // The continue still runs the finally block below before the next
                            // method.
                            continue;
                        }
                        installed = true;

                        // NVIDIA is confirmed here through its own prompt instead of a layout
                        // change. A prompt error counts as not confirmed, and a failed Save makes
                        // the method failed before the revert.
                        if (method == UnlockMethod.Nvidia)
                        {
                            // O modo fica em teste no driver; só é gravado depois da confirmação.
                            try { kept = await _core.Confirmer(_core.Settings.RevertSeconds, [], $"Destravar {cand.Hz} Hz"); }
                            catch (Exception ex) { Log.Error("Confirmar teste NVIDIA", ex); kept = false; }
                            if (kept)
                            {
                                var e = Nvapi.Save(v.GdiName);
                                if (e != null) { Log.Info("  " + e); kept = false; failed.Add(method); methodAttempts[method] = "a NVIDIA não gravou o modo: " + e; Record(TestOutcome.MetodoFalhou, methodAttempts[method]); }
                            }
                            if (!kept) await Task.Run(() => Nvapi.Revert(v.GdiName));
                        }
                        else
                        {
                            // O Windows só aceita a frequência se o driver passar a oferecê-la.
                            var m = _core.Displays.GetMonitors().FirstOrDefault(x => x.Id == v.Id);
                            var granted = GrantedHz(m, plan.Width, plan.Height, cand.Hz);
                            // A refusal does not mark the method failed, so it is tried again on
                            // the next candidate. The refused flag keeps this from counting as a
                            // decline.
                            if (m == null || !granted.HasValue)
                            {
                                Log.Info($"  o driver não ofereceu {cand.Hz} Hz depois de instalar por {method}");
                                refused = true;
                                methodAttempts[method] = $"o driver de vídeo recusou {plan.Width} × {plan.Height} a {cand.Hz} Hz";
                                Record(TestOutcome.RecusadoPeloDriver, "o modo foi instalado, mas o driver não ofereceu a frequência");
                                continue;
                            }
                            var cur = _core.Displays.Snapshot();
                            var d0 = cur.FirstOrDefault(x => x.MonitorId == v.Id);
                            if (d0 == null) { failed.Add(method); methodAttempts[method] = "a tela sumiu da lista do Windows durante o teste"; Record(TestOutcome.Erro, methodAttempts[method]); continue; }
                            // The layout gets the exact Hz checked by GrantedHz.
                            d0.Hz = granted.Value;
                            // Em 90°/270° a largura e a altura da tela vêm trocadas.
                            var rot90 = d0.Rotation is 90 or 270;
                            // For example, a plan of 1920 × 1080 on a screen rotated 90° gives dw
                            // 1080 and dh 1920.
                            var dw = rot90 ? plan.Height : plan.Width;
                            var dh = rot90 ? plan.Width : plan.Height;
                            var mudouCanal = d0.Width != dw || d0.Height != dh;
                            d0.Width = dw; d0.Height = dh;
                            // When the resolution changed, the layout is normalized before it is
                            // applied. A false result with LastApplyError set is an apply failure;
                            // false without it is treated as the user not confirming.
                            kept = await _core.ApplyDisplaysAsync(mudouCanal ? DisplayLayout.Normalize(cur) : cur, $"Destravar {granted} Hz", before);
                            if (!kept && _core.LastApplyError is { } applyTest)
                            {
                                applyErr = true;
                                methodAttempts[method] = applyTest;
                                Record(TestOutcome.Erro, applyTest);
                            }
                        }
                        if (kept)
                        {
                            // The registry EDID becomes permanent only after the mode is kept. If
                            // that fails, kept goes back to false so the finally block discards
                            // it.
                            if (method == UnlockMethod.EdidOverride && admin != null)
                            {
                                var apath = EdidOverride.PathOf(v.Id);
                                string? cerr = null;
                                try { if (apath != null) cerr = await admin.Commit(apath); }
                                catch (Exception ce) { cerr = ce.Message; }
                                if (cerr != null)
                                { kept = false; failed.Add(method); methodAttempts[method] = "não consegui gravar o modo de vez: " + cerr; Record(TestOutcome.MetodoFalhou, methodAttempts[method]); continue; }
                            }
                            UnlockRecord? rec = null;
                            string? saveErr = null;
                            // A save error does not undo a confirmed mode; it only adds a warning
                            // to the success message.
                            try { rec = await GrantAsync(v, method, cand, plan, beforeHz, admin); }
                            catch (Exception ex)
                            {
                                Log.Error("Guardar destravamento", ex);
                                saveErr = ex.Message;
                            }
                            status("Medindo a frequência real…");
                            // Ancora a medição no mesmo monitor.
                            DisplayOS.App.Native.VBlankResult? meas = null;
                            try
                            {
                                // Uses the monitor's current GDI name and falls back to the one
                                // passed in.
                                var gdi = _core.Displays.GetMonitors().FirstOrDefault(x => x.Id == v.Id)?.GdiName ?? v.GdiName;
                                meas = await Task.Run(() => DisplayOS.App.Native.VBlankMeter.Measure(gdi, 200));
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Medir depois de destravar", ex);
                            }
                            var ok2 = meas != null && meas.Ok
                                ? $"confirmado por você; medido {meas.Hz:0.00} Hz"
                                : "confirmado por você";
                            Record(TestOutcome.Aceito, ok2, meas);
                            Log.Info($"Destravado: {v.Name} em {cand.Hz} Hz por {method}");
                            var sub = $"{v.Name} agora está em {cand.Hz} Hz (antes: {beforeHz} Hz).";
                            if (beforeHz == 0)
                                sub = $"{v.Name} agora está em {plan.Width} × {plan.Height} a {cand.Hz} Hz, a resolução do monitor.";
                            return new(true, sub
                                + (saveErr != null ? " Atenção: não consegui guardar o registro deste modo (" + saveErr + "); para desfazer, use Monitores ou o Diagnóstico." : ""), rec);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any unexpected error makes the method failed for the rest of the run.
                        Log.Error($"Destravar {cand.Hz} Hz por {method}", ex);
                        failed.Add(method);
                        methodAttempts[method] = ex.Message;
                        Record(TestOutcome.Erro, ex.Message);
                    }
                    finally
                    {
                        // Runs on every exit from the try block, including continue and
                        // exceptions, whenever something was installed but not kept.
                        if (installed && !kept)
                        {
                            // Rede de segurança independente do retorno da restauração das telas.
                            try { _core.Displays.Apply(before); } catch (Exception ex) { Log.Error("Voltar telas", ex); }
                            var rb = await DiscardAsync(method, v, cand.Timing, admin, edid);
                            if (rb != null) status("Atenção: não consegui desfazer tudo — " + rb);
                        }
                    }
                    // Only a clean install that the user did not confirm reaches here. Failures,
                    // refusals and apply errors are excluded, so the loop stops trying methods for
                    // this Hz.
                    if (installed && !kept && !failed.Contains(method) && !refused && !applyErr)
                    {
                        declined = true;
                        Record(TestOutcome.Revertido, "a tela ligou, mas não houve confirmação: voltou sozinha");
                        status($"{cand.Hz} Hz não ficou. Desfeito, tentando um valor menor…");
                        break;
                    }
                }
                // Once every method has failed, the remaining candidates are not tried.
                if (failed.Count == plan.Methods.Count) break;
            }
        }
        finally { admin?.Dispose(); }
        // Rede de segurança para todo caminho de término: volta às telas de antes.
        try { _core.Displays.Apply(before); }
        catch { }
        // Reasons are listed in the plan's method order, and only for methods that recorded one.
        var lines = string.Join("\n", plan.Methods.Where(methodAttempts.ContainsKey).Select(m => $"• {ConnectionLimits.MethodLabel(m)}: {methodAttempts[m]}"));
        // Uses a non-short-circuit OR on two bools. Any decline gives the short message, even if
        // other methods recorded errors.
        var msg = methodAttempts.Count <= 0 | declined
            ? $"Nenhuma frequência acima de {beforeHz} Hz ficou estável nesta tela. Tudo voltou como estava."
            : $"Não deu para criar {plan.Width} × {plan.Height} acima de {beforeHz} Hz nesta tela. Nada ficou alterado.\n\nMotivo de cada método:\n{lines}\n\nSe precisar, mande um print desta mensagem.";
        Log.Info("Destravar sem sucesso: " + msg.Replace("\n", " "));
        return new(false, msg, null);
    }

    async Task<UnlockRecord> GrantAsync(MonitorInfo v, UnlockMethod m, UnlockCandidate cand, RefreshUnlockAnalysis plan, int before, EdidOverride.Session? admin)
    {
        // The record saved for RollbackAsync, including the exact timing so it can be deleted or
        // rebuilt later.
        var rec = new UnlockRecord
        {
            MonitorId = v.Id, Name = v.Name, TargetId = v.TargetId, GdiName = v.GdiName,
            Method = m, Hz = cand.Hz,
            Width = plan.Width, Height = plan.Height, BeforeHz = before,
            Timing = cand.Timing,
        };
        var all = _core.Store.LoadUnlocks();
        // Only NVIDIA and AMD delete other-Hz modes at the same resolution from the driver. For
        // Intel and EdidOverride, BuildWithLearnedModes already left those modes out of the new
        // EDID.
        var stale = all.Where(o => o.MonitorId == v.Id && o.Method == m
            && m is not (UnlockMethod.Intel or UnlockMethod.EdidOverride)
            && o.Timing != null && o.Width == plan.Width && o.Height == plan.Height && o.Hz != cand.Hz);
        foreach (var o in stale.ToList())
            {
                // Runs without the test revert, and its error is ignored, so an old mode that
                // cannot be deleted does not block saving the new one.
                await DiscardAsync(o.Method, v, o.Timing!, admin, null, false);
            }
        // Removes every record with this monitor, method and resolution, whatever its Hz, so at
        // most one remains after the add.
        all.RemoveAll(x => x.MonitorId == v.Id && x.Method == m && x.Width == plan.Width && x.Height == plan.Height);
        all.Add(rec);
        _core.Store.SaveUnlocks(all);
        return rec;
    }

    /// <summary>Desfaz um modo destravado; o registro só sai depois que o Windows aceitar.</summary>
    public async Task<string?> RollbackAsync(UnlockRecord r)
    {
        // May be null if the monitor is not currently listed; the driver undo below still works
        // from the saved data.
        var m = _core.Displays.GetMonitors().FirstOrDefault(x => x.Id == r.MonitorId);
        // Antes de desfazer, a tela volta ao maior modo dentro da frequência original.
        if (m != null)
        {
            // Picks the largest-area mode at or below the original Hz, or any Hz when BeforeHz is
            // 0, and prefers the higher Hz when areas tie.
            var best = m.Modes.Where(x => x.Hz <= r.BeforeHz || r.BeforeHz == 0)
                .OrderByDescending(x => (long)x.Width * x.Height).ThenByDescending(x => x.Hz).FirstOrDefault();
            var cur = _core.Displays.Snapshot();
            var d0 = cur.FirstOrDefault(x => x.MonitorId == r.MonitorId);
            if (d0 != null && best != null)
            {
                // The layout changes only if the screen runs above the original Hz or at a smaller
                // area than that mode.
                if (d0.Hz > r.BeforeHz || d0.Width * d0.Height < best.Width * best.Height)
                {
                    var rot90 = d0.Rotation is 90 or 270;
                    d0.Width = rot90 ? best.Height : best.Width;
                    d0.Height = rot90 ? best.Width : best.Height;
                    d0.Hz = best.Hz;
                    _core.Displays.Apply(DisplayLayout.Normalize(cur));
                }
            }
        }

        string? det;
        // Opens its own admin session, released by the using block, and restores the monitor's
        // registry path as a whole.
        if (r.Method == UnlockMethod.EdidOverride)
        {
            var path = EdidOverride.PathOf(r.MonitorId);
            if (path == null)
                det = "Não achei este monitor no registro do Windows.";
            else
            {
                var (s, adminError) = await EdidOverride.Session.StartAsync(Log);
                if (s == null)
                    det = adminError;
                else
                {
                    using (s) det = await s.Restore(path);
                }
            }
        }
        else if (r.Timing == null)
        {
            det = "Faltam os dados do modo salvo.";
        }
        else
        {
            // Um monitor que não aparece em GetMonitors ainda é reencontrado pelos dados salvos.
            if (m == null)
            {
                // Rebuilt from the saved GdiName and TargetId, which the driver calls below need.
                m = new MonitorInfo { Id = r.MonitorId, GdiName = r.GdiName!, TargetId = r.TargetId! };
            }
            // Any method other than NVIDIA and AMD takes the Intel path, which reinstalls the
            // remaining saved modes while leaving out those at this record's resolution.
            det = r.Method switch
            {
                UnlockMethod.Nvidia => await Task.Run(() => Nvapi.Delete(m.GdiName, r.Timing!)),
                UnlockMethod.Amd => await Task.Run(() => Adl.Remove(m.GdiName, r.Timing!)),
                _ => await Task.Run(() => RestoreExtraAndInstall(m, null, e => e.Width == r.Width && e.Height == r.Height)),
            };
        }
        // On failure the record is kept so the undo can be tried again.
        if (det != null)
        {
            Log.Info($"Desfazer {r.Name}: {det}");
            return $"Não consegui desfazer \"{r.Name}\": {det} O registro foi mantido para tentar de novo.";
        }
        // Só remove o registro depois que o Windows aceitou o desfazer.
        var all = _core.Store.LoadUnlocks();
        // For EdidOverride, every record of that monitor and method is removed, since the restore
        // resets the whole registry path. Other methods remove only this resolution. The count
        // chooses between the two messages.
        var left = all.RemoveAll(x => x.MonitorId == r.MonitorId && x.Method == r.Method && (r.Method == UnlockMethod.EdidOverride || x.Width == r.Width && x.Height == r.Height));
        _core.Store.SaveUnlocks(all);
        return left <= 1
            ? $"{r.Name}: modo de {r.Hz} Hz removido; a tela voltou para {r.BeforeHz} Hz."
            : $"{r.Name}: os {left} modos criados pelo DisplayOS foram removidos; o monitor voltou ao original.";
    }

    /// <summary>
    /// Record is set only on success; failure outcomes carry just the message.
    /// </summary>
    public sealed record Outcome(bool Success, string Message, UnlockRecord? Record);
}
