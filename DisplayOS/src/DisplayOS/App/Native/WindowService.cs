using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DisplayOS.Core;
using OblaLin;

namespace DisplayOS.App.Native;

/// <summary>
/// Lê e posiciona as janelas — o serviço que faz o clique do botão virar movimento
/// na tela verdadeira.
/// </summary>
internal sealed class WindowService
{
    private readonly AppLog _log;

    public WindowService(AppLog log) => _log = log;

    /// <summary>Mapeia os monitores para as áreas de trabalho do Windows.</summary>
    public List<ScreenArea> Areas(IReadOnlyList<MonitorInfo> monitors)
    {
        var list = new List<ScreenArea>();
        Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint h, nint hdc, ref Win32.RECT rc, nint data) =>
        {
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>(), szDevice = "" };
            // A monitor is mapped only when GetMonitorInfo succeeds. Returning true keeps the
            // enumeration going.
            if (Win32.GetMonitorInfo(h, ref info))
            {
                var dyn = monitors.FirstOrDefault(m =>
                    string.Equals(m.GdiName, info.szDevice, StringComparison.OrdinalIgnoreCase));
                // When no Monitor matches the GDI name, the GDI device name itself serves as the
                // id.
                list.Add(new ScreenArea(dyn?.Id ?? info.szDevice, info.szDevice,
                    new Box(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom)));
            }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>Janelas que o Windows considera de aplicação de fato.</summary>
    public List<OpenWindow> OpenWindows()
    {
        var list = new List<OpenWindow>();
        int self = Environment.ProcessId;

        Win32.EnumWindows((h, _) =>
        {
            try
            {
                if (!Win32.IsWindowVisible(h)) return true;
                // Owned windows such as dialogs move with their owner, so only top-level windows
                // are listed.
                if (Win32.GetWindow(h, Win32.GW_OWNER) != IntPtr.Zero) return true;
                if ((Win32.GetWindowLongPtr(h, Win32.GWL_EXSTYLE).ToInt64() & Win32.WS_EX_TOOLWINDOW) != 0) return true;
                // A cloaked window is skipped only when the DWM query succeeds. If the query
                // fails, the window is kept.
                if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                var title = new System.Text.StringBuilder(512);
                Win32.GetWindowText(h, title, title.Capacity);
                if (title.Length == 0) return true;
                var cls = new System.Text.StringBuilder(256);
                Win32.GetClassName(h, cls, cls.Capacity);
                Win32.GetWindowThreadProcessId(h, out uint pid);
                // Windows of this process are never listed.
                if (pid == (uint)self) return true;
                (string process, string path) = ProcessInfo(pid);
                // janelas do próprio Windows (barra, busca, start)
                if (Ignore.Contains(process) || Ignore.Contains(process + ":" + cls)) return true;
                list.Add(new OpenWindow(h, process, path, title.ToString(), cls.ToString()));
            }
            catch { /* janela some ou nega consulta */ }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Processos de sistema que são janelas do próprio Windows, não da
    /// aplicação.
    /// </summary>
    private static readonly HashSet<string> Ignore = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer:Progman", "explorer:WorkerW", "explorer:Shell_TrayWnd",
        "explorer:Shell_SecondaryTrayWnd", "TextInputHost", "ShellExperienceHost",
        "SearchHost", "StartMenuExperienceHost", "LockApp", "SystemSettings:ApplicationFrameWindow",
    };

    /// <summary>Nome e caminho do executável de um processo, sem elevar.</summary>
    private static (string process, string path) ProcessInfo(uint pid)
    {
        nint h = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // On failure the process name is "", so the window is still listed but matches no
        // name-based entry.
        if (h == IntPtr.Zero) return ("", "");
        try
        {
            var buf = new System.Text.StringBuilder(1024);
            // size goes in as the buffer capacity and comes back as the number of characters
            // written.
            int size = buf.Capacity;
            if (Win32.QueryFullProcessImageName(h, 0, buf, ref size))
            {
                string path = buf.ToString();
                return (System.IO.Path.GetFileNameWithoutExtension(path), path);
            }
        }
        finally { Win32.CloseHandle(h); }
        return ("", "");
    }

    /// <summary>Fotografa as janelas abertas para virar um perfil.</summary>
    public List<WindowItem> Capture(IReadOnlyList<MonitorInfo> monitors)
    {
        var areas = Areas(monitors);
        var found = new List<WindowItem>();

        foreach (var w in OpenWindows())
        {
            if (Win32.IsIconic(w.Handle)) continue; // minimizada não volta posição
            var wp = new Win32.WINDOWPLACEMENT { length = Marshal.SizeOf<Win32.WINDOWPLACEMENT>() };
            if (!Win32.GetWindowPlacement(w.Handle, ref wp)) continue;

            // A window lying off every screen is assigned to the nearest monitor.
            nint hm = Win32.MonitorFromWindow(w.Handle, Win32.MONITOR_DEFAULTTONEAREST);
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>(), szDevice = "" };
            if (!Win32.GetMonitorInfo(hm, ref info)) continue;

            var area = areas.FirstOrDefault(a => string.Equals(a.GdiName, info.szDevice, StringComparison.OrdinalIgnoreCase));
            if (area is null) continue;

            bool maximized = Win32.IsZoomed(w.Handle);
            Win32.GetWindowRect(w.Handle, out var r);
            // A maximized window stores its monitor's whole work area, so when it is restored it
            // fills that area and then maximizes again.
            var rect = maximized
                ? new Box(area.Work.Left, area.Work.Top, area.Work.Right, area.Work.Bottom)
                : new Box(r.Left, r.Top, r.Right, r.Bottom);

            found.Add(new WindowItem
            {
                Process = w.Process,
                ExePath = w.ExePath,
                Title = w.Title,
                ClassName = w.ClassName,
                MonitorId = area.MonitorId,
                Maximized = maximized,
                Rect = Normalized.Of(rect, area.Work),
            });
        }
        _log.Info($"Capturadas {found.Count} janelas");
        return found;
    }

    /// <summary>
    /// Posiciona as janelas vivas reconhecidas pelo perfil. Retorna quantas
    /// ganharam o lugar.
    /// </summary>
    public int Arrange(Profile p, IReadOnlyList<MonitorInfo> monitors)
    {
        var areas = Areas(monitors);
        var live = OpenWindows();
        var matches = ProfileMatcher.Match(p.Windows, live);
        int done = 0;
        foreach (var (item, hit) in matches)
            if (Place(hit.Handle, item.MonitorId, item.Rect, item.Maximized, areas)) done++;

        // The count covers only matched windows, while the total counts every window in the
        // profile.
        _log.Info($"Perfil {p.Name}: {done} de {p.Windows.Count} janelas posicionadas");
        return done;
    }

    /// <summary>
    /// Returns false when the profile's monitor is not among the current areas, for example when
    /// that screen is unplugged.
    /// </summary>
    private bool Place(nint h, string monitorId, RelRect rel, bool maximize, List<ScreenArea> areas)
    {
        var area = areas.FirstOrDefault(a => a.MonitorId == monitorId);
        if (area is null) return false;
        var abs = Normalized.From(rel, area.Work);
        try
        {
            // Restore first so the new rect applies to a normal window. Maximize, if asked for, is
            // applied again at the end.
            if (Win32.IsZoomed(h) || Win32.IsIconic(h))
                Win32.ShowWindow(h, Win32.SW_RESTORE);
            bool ok = Win32.SetWindowPos(h, IntPtr.Zero, abs.Left, abs.Top, abs.Width, abs.Height,
                Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            // segunda passada corrige desvio de dpi entre monitores
            ok = Win32.SetWindowPos(h, IntPtr.Zero, abs.Left, abs.Top, abs.Width, abs.Height,
                      Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE) | ok;
            if (maximize) Win32.ShowWindow(h, Win32.SW_MAXIMIZE);
            return ok;
        }
        catch (Exception ex)
        {
            _log.Error("Mover janela", ex);
            return false;
        }
    }

    /// <summary>
    /// Abre o que o perfil pede, num processo próprio fora daqui — aqui ficariam
    /// presas à vida do DisplayOS e sumiriam ao fechá-lo. Uma por vez, com o
    /// destino esperado, para o programa não cair no Windows e pousar na tela atual.
    /// </summary>
    public async Task<int> LaunchAsync(Profile p, IReadOnlyList<MonitorInfo> monitors)
    {
        int opened = 0;
        foreach (var item in p.Launch)
        {
            try
            {
                // o que já está aberto não conta como aberto agora
                var before = OpenWindows().Select(w => w.Handle).ToHashSet();
                string? exeName = null;

                if (item.Kind == "site")
                {
                    // no navegador que o usuário usa — junto das abas dele
                    (string? exe, string? name) = DefaultBrowser();
                    exeName = name;
                    // Only absolute http or https URLs are opened, and anything else is skipped
                    // without counting.
                    if (Uri.TryCreate(item.Target, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    {
                        if (exe is not null)
                            // passar a URL como argumento é como o
                            // navegador a recebe de outro programa
                            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { "--new-window", uri.AbsoluteUri } });
                        else
                        {
                            // With no known browser the shell opens the URL, but no process name
                            // is known for matching, so no window is waited for or placed.
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                            continue;
                        }
                    }
                    else continue;
                }
                else
                {
                    exeName = Path.GetFileNameWithoutExtension(item.Target);
                    // o que o usuário já tem aberto fica onde está — abrir de novo
                    // poria uma segunda instância (um Chrome por cima do outro).
                    // perfil novo reúne as janelas, não dispara os programas.
                    if (OpenWindows().Any(w => string.Equals(w.Process, exeName, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    Process.Start(new ProcessStartInfo(item.Target, item.Args) { UseShellExecute = true });
                }

                // O perfil precisa esperar a janela surgir para posicioná-la, porque o seu único jeito de "enxergar" as janelas atuais é pela
                // enumeração do Windows. Se não esperasse, o Chrome ainda não teria sido criado e seria impossível posicioná-lo.
                OpenWindow? found = null;
                // 60 tries of 250 ms each give at most 15 s per item. Items are handled one after
                // another, so a slow program delays the rest.
                for (int tries = 0; tries < 60; tries++) // até 15 s
                {
                    await Task.Delay(250);
                    found = OpenWindows().FirstOrDefault(w =>
                        !before.Contains(w.Handle) &&
                        (exeName is null || string.Equals(w.Process, exeName, StringComparison.OrdinalIgnoreCase)));
                    if (found is not null) break;
                }
                // pelo nome do processo, porque o caminho agora é o do instalado
                if (found is not null)
                {
                    // A launched window fills the whole work area of its target monitor, because
                    // launch items carry no rect.
                    Place(found.Handle, item.MonitorId, new RelRect { L = 0, T = 0, R = 1, B = 1 }, item.Maximize, Areas(monitors));
                    // This counts a window that was found even if Place returned false.
                    opened++;
                }
            }
            catch (Exception ex) { _log.Error($"Abrir {item.Target}", ex); }
        }
        return opened;
    }

    /// <summary>
    /// O navegador padrão do usuário.
    /// </summary>
    private static (string? exe, string? name) DefaultBrowser()
    {
        try
        {
            using var prog = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            string? progId = prog?.GetValue("ProgId") as string;
            if (progId is null) return (null, null);
            using var cmd = Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command");
            string? raw = cmd?.GetValue("") as string;
            if (string.IsNullOrEmpty(raw)) return (null, null);
            // For a quoted command the path is the text between the quotes. Otherwise it is the
            // first space-separated token. If the closing quote is missing the slice throws, and
            // the catch returns (null, null).
            string exe = raw.StartsWith('"') ? raw[1..raw.IndexOf('"', 1)] : raw.Split(' ')[0];
            if (!File.Exists(exe)) return (null, null);
            string name = Path.GetFileNameWithoutExtension(exe);
            // só abre URL em navegador — um caminho inventado viraria comando
            if (!new[] { "chrome", "msedge", "brave", "opera", "firefox", "vivaldi" }
                    .Contains(name.ToLowerInvariant())) return (null, null);
            return (exe, name);
        }
        // se não der para saber, entrega ao shell
        catch { return (null, null); }
    }

    public sealed record ScreenArea(string MonitorId, string GdiName, Box Work);
}
