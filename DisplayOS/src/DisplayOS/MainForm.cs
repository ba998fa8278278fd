/*
 * Hosts the app's web UI in a WebView2 control and relays messages between that UI and the C#
 * core. Pages are served from embedded resources under a private host name. Each JSON message from
 * the page carrying a command goes to PageBridge, and the answer goes back as a "reply" with the
 * same id; Ev pushes unsolicited "event" messages. Display-change confirmations use the page,
 * tracked by id in _confirms until a confirmReply or a timeout, or fall back to a native dialog. A
 * tray icon, global Ctrl+Alt hotkeys and the close handling apply profiles, run the emergency
 * restore and revert an unconfirmed change before the app exits.
 */
using OblaLin;
using System.Windows.Forms;
using DisplayOS.App;
using DisplayOS.Core;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DisplayOS.App.Native;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DisplayOS;

/// <summary>
/// Janela principal: WebView2 carregando os arquivos embutidos, host front↔C# (JSON), tray com
/// balão e menu da bandeja, atalhos Ctrl+Alt+1..9 e Ctrl+Alt+Shift+R, conexão do monitor e SmartWindows.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Private host name for served resources and accepted messages. The resource filter,
    /// navigation check and start URL in InitWebAsync spell "app.displayos" out literally, so
    /// changing it means changing those strings as well.
    /// </summary>
    private const string Host = "app.displayos";
    /// <summary>
    /// Hotkey id for the emergency shortcut. It lies outside 1..9 because profile hotkey ids are
    /// the digits themselves, so each WM_HOTKEY id can be told apart.
    /// </summary>
    private const int EmergencyId = 100;

    /// <summary>
    /// Shared options for everything posted to the page. Property names become camelCase, and the
    /// two converters write NaN or infinity as null, because System.Text.Json throws on non-finite
    /// numbers by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new FiniteDoubleConverter(), new FiniteFloatConverter() }
    };

    private readonly AppCore _core;
    private readonly PageBridge _bridge;
    /// <summary>
    /// True while PageBridge reports a frequency test running. Quit, a user close, tray profile
    /// items and profile hotkeys all refuse to act while it holds.
    /// </summary>
    public bool Busy => _bridge.Busy;
    public SmartWindows Smart { get; }
    public ConnectionAssistant Conn { get; }
    /// <summary>
    /// Reports both ways: a tray balloon, whose failure is ignored, and a toast event, which Reply
    /// drops if WebView2 is not initialized yet.
    /// </summary>
    public void Notify(string title, string text)
    {
        try { _tray.ShowBalloonTip(3000, "DisplayOS · " + title, text, ToolTipIcon.None); } catch { }
        Ev("toast", new { text });
    }

    /// <summary>
    /// Uses the same dark colour as the form's BackColor and the caption colour set in
    /// ApplyImmersiveTitleBar.
    /// </summary>
    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(8, 10, 12)
    };

    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// Set only when the page sends "ready". Until then Confirm uses the native dialog instead of
    /// the page.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set by Quit so that OnFormClosing closes for real instead of hiding to the tray.
    /// </summary>
    private bool _quitting;
    private readonly System.Windows.Forms.Timer _licTimer;

    // confirmações pendentes por id
    private readonly Dictionary<string, TaskCompletionSource<bool>> _confirms = new();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Builds the bridge and helpers around this form and sets up the tray and core callbacks. Web
    /// start-up waits for Load, which runs after Smart.Start and hotkey registration.
    /// </summary>
    public MainForm(AppCore core, bool startMinimized)
    {
        _core = core;
        _bridge = new PageBridge(core, this);
        Smart = new SmartWindows(core, this);
        Conn = new ConnectionAssistant(core, this);

        Text = "DisplayOS";
        BackColor = Color.FromArgb(8, 10, 12);
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        Controls.Add(_web);

        // tray
        _tray.Icon = Icon;
        _tray.Text = "DisplayOS";
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => RestoreFromTray();
        // BeginInvoke moves the work to the UI thread and needs a created handle. Before the
        // handle exists the change is skipped; the constructor's own BuildTrayMenu and the
        // registrations in Load and OnHandleCreated cover that case.
        _core.Changed += () =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(() =>
            {
                BuildTrayMenu();
                RegisterHotkeys();
            }));
        };
        // The core asks for confirmation through Confirm; the arguments are seconds, the mode list
        // and the reason, in that order.
        _core.Confirmer = (s, msg, title) => Confirm(s, msg, title);
        BuildTrayMenu();

        Load += async (_, _) =>
        {
            Smart.Start();
            RegisterHotkeys();
            await InitWebAsync();
            // The license check is not awaited; EnsureLicenseAsync catches and logs its own
            // errors.
            _ = EnsureLicenseAsync();
        };
        // Repeats the license check every 6 hours (6*60*60*1000 = 21,600,000 ms) for as long as
        // the form lives.
        _licTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        _licTimer.Tick += (_, _) => _ = EnsureLicenseAsync();
        _licTimer.Start();
        // Title-bar colours are set per window handle, so they are applied each time a handle is
        // created.
        HandleCreated += (_, _) => ApplyImmersiveTitleBar();
        // In a minimized start the form is still shown once, so Load runs and the page starts; it
        // is then hidden to the tray, and RestoreFromTray brings it back.
        if (startMinimized)
        {
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Shown += (_, _) => Hide();   // abre na bandeja com a tela pronta para reabrir instantaneamente
        }
    }

    private void ApplyImmersiveTitleBar()
    {
        // Return codes are ignored and exceptions swallowed, so an attribute that cannot be set
        // just leaves the default title bar.
        try
        {
            int dark = 1;
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)); // dark mode
            // The colour is packed as 0x00BBGGRR: blue 12 goes in bits 16–23, green 10 in bits
            // 8–15 and red 8 in bits 0–7, giving 0x000C0A08.
            int caption = (12 << 16) | (10 << 8) | 8;                 // #080A0C BGR
            DwmSetWindowAttribute(Handle, 35, ref caption, sizeof(int));
            int text = (236 << 16) | (233 << 8) | 230;                // #E6E9EC BGR
            DwmSetWindowAttribute(Handle, 36, ref text, sizeof(int));
        }
        catch { }
    }

    /// <summary>Confirma a licença agora com o servidor; avisa se ela deixou de valer.</summary>
    private async Task EnsureLicenseAsync()
    {
        try
        {
            _core.License.InvalidateCacheForConfirmation();
            // The state is captured before renewing. A warning appears only on a change from
            // active or expired to neither, and only when RenewAsync returned a message.
            var hadValidLicense = _core.License.Active || _core.License.Expired;
            var expiredMessage = await _core.License.RenewAsync(false);
            if (hadValidLicense && !_core.License.Active && !_core.License.Expired && expiredMessage is not null)
                Ev("toast", new { text = expiredMessage, kind = "warn" });
            // The page is told to refresh after every successful check, whether or not a warning
            // was shown.
            Ev("refresh");
        }
        catch (Exception ex) { _core.Log.Error("Confirmar licença", ex); }
    }

    private async Task InitWebAsync()
    {
        try
        {
            // Browser profile data is kept under LocalApplicationData\DisplayOS\tela.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DisplayOS", "tela");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(env);
            var cw = _web.CoreWebView2;
            var s = cw.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
            // With accelerator keys off, browser shortcuts such as reload do not act on the page.
            // With host objects off, web messages are the page's only channel to C#.
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreHostObjectsAllowed = false;

            // Every request to the private host, of any resource kind, is answered by
            // ServeResource from the assembly.
            cw.AddWebResourceRequestedFilter("https://app.displayos/*", CoreWebView2WebResourceContext.All);
            cw.WebResourceRequested += (_, e) => e.Response = ServeResource(cw, e.Request.Uri);
            // Any navigation outside the private host is cancelled, and new-window requests are
            // marked handled without opening anything.
            cw.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://app.displayos/", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            cw.NewWindowRequested += (_, e) => e.Handled = true;
            cw.WebMessageReceived += WebMessageReceived;
            // If the browser process itself exited, no reload is tried. For any other failure kind
            // the page is reloaded once for each event.
            cw.ProcessFailed += (_, e) =>
            {
                _core.Log.Error($"Tela: processo do motor caiu ({e.ProcessFailedKind})", null);
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
                try { cw.Reload(); } catch { }
            };

            cw.Navigate("https://app.displayos/index.html");
        }
        catch (Exception ex)
        {
            _core.Log.Error("Abrir tela", ex);
            MessageBox.Show(this, "Não deu para abrir a tela do DisplayOS: " + ex.Message, "DisplayOS");
        }
    }

    private CoreWebView2WebResourceResponse ServeResource(CoreWebView2 cw, string url)
    {
        // AbsolutePath drops any query string, so "/css/app.css?x=1" becomes "css/app.css" and
        // then the resource "ui/css/app.css".
        var path = new Uri(url).AbsolutePath.TrimStart('/');
        if (path.Length == 0) path = "index.html";
        var resource = "ui/" + path;
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream is null)
            return cw.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");

        // The extension is lowercased first, so ".JS" matches ".js". Any unlisted extension is
        // sent as generic binary.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var mime = ext switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".woff2" => "font/woff2",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
        // connect-src 'none' blocks fetch and XHR from the page. Scripts fall back to default-src
        // 'self', so inline scripts are refused while inline styles are allowed.
        const string csp = "default-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; " +
                           "connect-src 'none'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'";
        return cw.Environment.CreateWebResourceResponse(stream, 200, "OK",
            $"Content-Type: {mime}\r\nCache-Control: no-store\r\nContent-Security-Policy: {csp}");
    }

    // ---------- host JSON: from :{id,cmd,args}  ← to :{type:"reply"|"event",...} ----------

    private static string? GetString(JsonNode? n, string k)
        => n is JsonObject o && o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Handles one page message {id, cmd, args}, ignoring it unless it comes from the private host
    /// and parses as JSON. "ready" and "confirmReply" are handled here without a reply. Every other
    /// cmd goes to PageBridge.Handle, and a reply is posted only when the message had a string id.
    /// Because the method is async void, the outer catch keeps exceptions out of the UI message
    /// loop.
    /// </summary>
    private async void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // aceita mensagens só da origem da nossa troca (segurança em camadas)
            if (!e.Source.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) return;

            JsonNode? node;
            try { node = JsonNode.Parse(e.WebMessageAsJson); } catch { return; }
            var id = GetString(node, "id");
            // A missing cmd becomes an empty string, and missing or non-object args become an
            // empty object, so Handle never receives null.
            var cmd = GetString(node, "cmd") ?? "";
            var args = (node as JsonObject)?["args"] as JsonObject ?? new JsonObject();

            if (cmd == "ready") { _ready = true; return; }
            if (cmd == "confirmReply")
            {
                var cid = GetString(args, "id") ?? "";
                // keep is true only for a JSON boolean true. An absent value, a string or anything
                // else counts as false, which Confirm treats as going back.
                var keep = args["keep"] is JsonValue jv && jv.TryGetValue<bool>(out var k) && k;
                // Because the id is removed before the result is set, a reply for an unknown or
                // timed-out id is ignored, and a second reply for the same id finds nothing.
                if (_confirms.Remove(cid, out var tcs)) tcs.TrySetResult(keep);
                return;
            }

            object? result; string? error = null;
            // A failing command is logged and answered as ok:false with the exception message.
            try { result = await _bridge.Handle(cmd, args); }
            catch (Exception ex)
            {
                _core.Log.Error($"Tela: {cmd}", ex);
                result = null;
                error = ex.Message;
            }

            if (id is not null)
            {
                // Serializing the result can itself throw. In that case a generic ok:false reply
                // naming the command is sent, so the id still gets an answer.
                try
                {
                    Reply(new { type = "reply", id, ok = error is null, data = result, error });
                }
                catch (Exception ex)
                {
                    _core.Log.Error($"Resposta da tela: {cmd}", ex);
                    Reply(new { type = "reply", id, ok = false, data = (object?)null,
                        error = $"O programa não conseguiu montar esta resposta ({cmd}). Gere o relatório em Diagnóstico e mande para o suporte." });
                }
            }
        }
        catch (Exception ex) { _core.Log.Error("Mensagem da tela", ex); }
    }

    /// <summary>
    /// Serializes on the calling thread. Off the UI thread, the post is queued and CoreWebView2 is
    /// checked again when it runs. Before WebView2 is ready, messages are dropped.
    /// </summary>
    private void Reply(object payload)
    {
        if (_web.CoreWebView2 is null) return;
        var json = JsonSerializer.Serialize(payload, JsonOpt);
        if (InvokeRequired) BeginInvoke(new Action(() => _web.CoreWebView2?.PostWebMessageAsJson(json)));
        else _web.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>Evento push para a tela (aviso, atualização, confirmação).</summary>
    public void Ev(string ev, object? data = null)
    {
        // Events carry no id; the page tells them apart from replies by type "event" and the ev
        // name.
        Reply(new { type = "event", ev, data });
    }

    // ---------- confirmação de mudança de tela ----------

    private async Task<bool> Confirm(int seconds, List<string> modes, string reason)
    {
        // The page is used only after it reported ready and while the window is on screen.
        // Otherwise a modal native dialog with the same seconds and modes decides, with OK meaning
        // keep.
        if (!_ready || !Visible || WindowState == FormWindowState.Minimized)
        {
            using var dlg = new ConfirmChangeDialog(seconds, modes);
            return dlg.ShowDialog() == DialogResult.OK;
        }
        var id = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<bool>();
        _confirms[id] = tcs;
        Activate();
        Ev("confirm", new { id, seconds, modes, reason });
        // Allows 300 ms beyond the shown countdown before treating silence as a no; for example,
        // 15 seconds gives 15,300 ms.
        var timeout = Task.Delay(seconds * 1000 + 300);
        var done = await Task.WhenAny(tcs.Task, timeout);
        // The entry is removed on both outcomes, so a confirmReply arriving after a timeout is
        // ignored by WebMessageReceived.
        _confirms.Remove(id);
        if (done != tcs.Task)
        {
            // Tells the page to close the prompt for this id, since the answer no longer counts.
            Ev("confirmClose", new { id });
            return false;  // timeout = volta
        }
        // The task has already completed here, so reading Result does not block.
        return tcs.Task.Result;
    }

    // ---------- tray ----------

    private void BuildTrayMenu()
    {
        // The whole menu is rebuilt on every core change: one item per profile, showing its
        // Ctrl+Alt digit when it has one, then the emergency restore and Sair.
        var menu = new ContextMenuStrip
        {
            BackColor = Theme.Card,
            ForeColor = Theme.Text,
            ShowImageMargin = false,
            Renderer = new DarkMenuRenderer()
        };
        menu.Items.Add("Abrir DisplayOS", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        foreach (var p in _core.Profiles)
        {
            // Each item captures its own profile p. A running frequency test blocks the apply;
            // otherwise the balloon shows the text ApplyProfileAsync returns.
            menu.Items.Add($"{p.Name}{(p.Hotkey > 0 ? "   Ctrl+Alt+" + p.Hotkey : "")}", null, async (_, _) =>
            {
                try
                {
                    _tray.ShowBalloonTip(3000, "DisplayOS",
                        _bridge.Busy ? "Tem um teste de frequência rodando. O perfil não foi aplicado."
                                     : await _core.ApplyProfileAsync(p),
                        ToolTipIcon.None);
                }
                catch (Exception ex) { _core.Log.Error("Perfil pela bandeja", ex); }
            });
        }
        // The second separator is added only when profiles were listed, so two separators never
        // sit next to each other.
        if (_core.Profiles.Count > 0) menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Voltar telas (emergência)", null, (_, _) =>
            _tray.ShowBalloonTip(3000, "DisplayOS", _core.RestoreLastConfirmed(), ToolTipIcon.None));
        menu.Items.Add("Sair", null, (_, _) =>
        {
            // Quit returns false only while a frequency test runs; the app then stays open and the
            // balloon says why.
            if (!Quit())
                _tray.ShowBalloonTip(3000, "DisplayOS", "Espere o teste de frequência terminar.", ToolTipIcon.None);
        });

        // The new menu is attached before the old one is disposed, so the icon is never left
        // pointing at a disposed menu.
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    /// <summary>Cores do menu da bandeja no padrão escuro do app.</summary>
    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkColors())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Sets the theme text colour on every item before the base class draws it, whatever
            // the item's own ForeColor is.
            e.TextColor = Theme.Text;
            base.OnRenderItemText(e);
        }

        private sealed class DarkColors : ProfessionalColorTable
        {
            /// <summary>
            /// The selection fill and its border share one colour, so a highlighted item shows no
            /// separate edge.
            /// </summary>
            public override Color MenuItemSelected => Color.FromArgb(28, 54, 44);
            public override Color MenuItemBorder => Color.FromArgb(28, 54, 44);
            public override Color ToolStripDropDownBackground => Theme.Card;
            public override Color ImageMarginGradientBegin => Theme.Card;
            public override Color ImageMarginGradientMiddle => Theme.Card;
            public override Color ImageMarginGradientEnd => Theme.Card;
            public override Color MenuBorder => Theme.Line;
            public override Color SeparatorDark => Theme.Line;
            public override Color SeparatorLight => Theme.Card;
        }
    }

    // ---------- atalhos globais ----------

    public List<int> BusyHotkeys { get; } = new();

    /// <summary>
    /// Registers from scratch each time. Ids 1..9 and the emergency id are unregistered first, so a
    /// removed or changed profile hotkey does not stay active. Profile hotkey n uses id n and
    /// Ctrl+Alt plus digit n; a combination Windows refuses is added to BusyHotkeys and logged.
    /// </summary>
    private void RegisterHotkeys()
    {
        if (!IsHandleCreated) return;
        // regra dura: só 1..9 e o atalho de emergência
        for (var n = 1; n <= 9; n++) Win32.UnregisterHotKey(Handle, n);
        Win32.UnregisterHotKey(Handle, EmergencyId);
        BusyHotkeys.Clear();
        // Profiles whose Hotkey is outside 1..9 get no global shortcut.
        foreach (var p in _core.Profiles.Where(p => p.Hotkey is >= 1 and <= 9))
        {
            // Virtual-key codes for digit keys are 0x30 plus the digit, so hotkey 3 gives 0x33,
            // the 3 key.
            var vk = (uint)(0x30 + p.Hotkey);   // 1..9
            var ok = Win32.RegisterHotKey(Handle, p.Hotkey, Win32.MOD_CONTROL | Win32.MOD_ALT | Win32.MOD_NOREPEAT, vk);
            if (!ok) BusyHotkeys.Add(p.Hotkey);
        }
        Win32.RegisterHotKey(Handle, EmergencyId, 0x4007u, 0x52); // Ctrl+Alt+Shift+R, sem repetição
        if (BusyHotkeys.Any()) _core.Log.Info("Atalhos ocupados: " + string.Join(",", BusyHotkeys));
    }

    /// <summary>
    /// Hotkeys belong to a window handle, so they are registered again whenever a new handle is
    /// created.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RegisterHotkeys();
    }

    protected override void WndProc(ref Message m)
    {
        // WM_DISPLAYCHANGE is passed to SmartWindows and still reaches base handling; WM_HOTKEY is
        // consumed here.
        if (m.Msg == Win32.WM_DISPLAYCHANGE)
            Smart?.DisplaysChanged();
        if (m.Msg == Win32.WM_HOTKEY)
        {
            // WParam carries the id given at registration: 1..9 for profiles or EmergencyId.
            var id = m.WParam.ToInt32();
            // responde ao Windows na hora; o trabalho (aplicar perfil/emergência) vai pra fila UI
            BeginInvoke(new Action(() => OnHotkey(id)));
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Runs from the UI queue as async void; its catch logs any failure, including a failing
    /// profile apply.
    /// </summary>
    private async void OnHotkey(int id)
    {
        try
        {
            if (id == EmergencyId)  // Ctrl+Alt+Shift+R → emergência imediata
            {
                // Unlike profile hotkeys, the emergency restore is not blocked by a running test
                // or a pending confirmation. Its message goes to both the tray and the page.
                var a = _core.RestoreLastConfirmed();
                _tray.ShowBalloonTip(3000, "DisplayOS", a, ToolTipIcon.None);
                Ev("toast", new { text = a });
                return;
            }
            var profile = _core.Profiles.FirstOrDefault(p => p.Hotkey == id);
            // An id with no matching profile is ignored.
            if (profile is null) return;
            // A pending unconfirmed change also blocks new profiles until the user answers, with
            // its own warning text.
            if (_bridge.Busy || _core.ApplyPending)
            {
                Ev("toast", new
                {
                    text = _bridge.Busy
                        ? "Tem um teste de frequência rodando. O perfil não foi aplicado."
                        : "Responda primeiro se quer manter a mudança de tela.",
                    kind = "warn"
                });
                return;
            }
            var a2 = await _core.ApplyProfileAsync(profile);
            // When the window is visible the result goes to the page as a toast; when it is hidden
            // it shows as a tray balloon.
            if (Visible) Ev("toast", new { text = a2 });
            else _tray.ShowBalloonTip(2500, "DisplayOS", a2, ToolTipIcon.None);
        }
        catch (Exception ex) { _core.Log.Error("Atalho", ex); }
    }

    // ---------- janela / bandeja ----------

    private void RestoreFromTray()
    {
        // Undoes a minimized start or a hide to the tray: the taskbar button comes back, the
        // window is shown maximized and focused, and the page is told to refresh.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Maximized;
        Activate();
        Ev("refresh");
    }

    public bool Quit()
    {
        // Does nothing and returns false while a test runs. Otherwise it reverts any pending
        // change and sets _quitting so that OnFormClosing does not hide to the tray.
        if (Busy) return false;
        if (_core.ApplyPending) _core.RevertUnconfirmedChange();
        _quitting = true;
        Close();
        return true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close during a test is cancelled. _quitting is reset so that a later plain close
        // follows the tray setting again.
        if (Busy && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _quitting = false;
            Ev("toast", new { text = "Espere o teste de frequência terminar. Se a tela estiver preta, aguarde: ela volta sozinha.", kind = "warn" });
            return;
        }
        // A user close with MinimizeToTray on and no Quit only hides the window. Every other case,
        // such as Quit, shutdown or the setting off, falls through and really closes.
        if (!_quitting && _core.Settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(2500, "DisplayOS", "Continua rodando na bandeja. Os atalhos seguem funcionando.", ToolTipIcon.None);
            return;
        }
        // Before the form goes away, a pending change is reverted, the same hotkey ids used in
        // RegisterHotkeys are released and the tray icon is removed.
        if (_core.ApplyPending) _core.RevertUnconfirmedChange();
        for (var n = 1; n <= 9; n++) Win32.UnregisterHotKey(Handle, n);
        Win32.UnregisterHotKey(Handle, EmergencyId);
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosing(e);
    }

    // ---------- conversores JSON ----------

    /// <summary>
    /// Valores não finitos viram null em vez de derrubar a serialização inteira.
    /// </summary>
    private sealed class FiniteDoubleConverter : JsonConverter<double>
    {
        /// <summary>
        /// Reading turns JSON null into NaN, matching Write. A round trip therefore brings infinity
        /// back as NaN, not as infinity.
        /// </summary>
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? double.NaN : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // For example, 1.5 is written as 1.5, while PositiveInfinity or NaN is written as
            // null.
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteNullValue();
        }
    }

    /// <summary>
    /// Same mapping for float values: null is read as NaN, and non-finite values are written as
    /// null.
    /// </summary>
    private sealed class FiniteFloatConverter : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? float.NaN : reader.GetSingle();

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            if (float.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteNullValue();
        }
    }
}
