using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using OblaLin;
using DisplayOS.App.Native;
using DisplayOS.Core;

namespace DisplayOS;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Modo elevado dos overrides de EDID: o próprio executável em outro processo.
        if (args.Length > 0 && args[0] == "--admin-sessao") return EdidOverride.AdminMain(args);

        // Before any window: the single-instance question below is already one.
        AppStartup.Initialize();

        // Uma instância só: se já está rodando, pergunta se deve fechar a outra.
        using var instancia = new Mutex(true, "DisplayOS.SingleInstance", out bool primeira);
        // AutoReset lets one Set wake the listener thread once.
        using var pedidoFechar = new EventWaitHandle(false, EventResetMode.AutoReset, "DisplayOS.Fechar");
        // A instância aberta avisa de volta por este evento quando recusa o pedido
        // porque um teste de frequência está em curso (em vez de fechar como no resto).
        using var pedidoRecusado = new EventWaitHandle(false, EventResetMode.AutoReset, "DisplayOS.FecharRecusado");
        if (!primeira)
        {
            if (!FecharOutraInstancia(instancia, pedidoFechar, pedidoRecusado)) return 0;
        }

        // Log handlers are installed only after the single-instance check, so a copy that quits
        // early logs nothing.
        var log = new AppLog(AppCore.LogDir);
        Application.ThreadException += (_, e) => { log.Error("Erro na tela", e.Exception); MessageBox.Show("Algo deu errado: " + e.Exception.Message + "\nO erro foi registrado.", "DisplayOS"); };
        // ExceptionObject may not be an Exception; the cast then passes null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("Erro grave", e.ExceptionObject as Exception);

        AppCore nucleo;
        try { nucleo = new AppCore(); }
        catch (Exception ex) { log.Error("Abrir o DisplayOS", ex); MessageBox.Show("O DisplayOS não conseguiu abrir: " + ex.Message + "\nO erro foi registrado.", "DisplayOS"); return 1; }

        bool bandeja = args.Any(arg => arg.Equals("--bandeja", StringComparison.OrdinalIgnoreCase));

        // Sem o WebView2 a janela não abre: em vez de falhar em silêncio,
        // oferece ir à página de instalação da Microsoft.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch
        {
            if (MessageBox.Show("O DisplayOS precisa do \"Microsoft Edge WebView2\", um componente gratuito da Microsoft que falta neste Windows.\n\nAbrir a página oficial para instalar agora?",
                    "DisplayOS", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            return 0;
        }

        var janela = new MainForm(nucleo, bandeja);

        // Outra instância (duplo-clique no atalho depois de fechar) pediu para fechar.
        new Thread(() =>
        {
            // Requests arriving before the window handle exists are dropped without a refusal, so
            // the asking process times out after 6 s and falls back to killing.
            while (pedidoFechar.WaitOne())
                if (janela.IsHandleCreated) janela.BeginInvoke(new Action(() => { if (!janela.Quit()) pedidoRecusado.Set(); }));
        })
        { IsBackground = true, Name = "DisplayOS.Fechar" }.Start();

        Application.Run(janela);
        return 0;
    }

    /// <summary>
    /// Faz a instância já aberta fechar (ela responde pelo evento) e assume a tarefa:
    /// true se ela saiu e esta deve continuar; false se deve sair.
    /// Processos que não respondem ao pedido são encerradas à força.
    /// </summary>
    static bool FecharOutraInstancia(Mutex instancia, EventWaitHandle pedidoFechar, EventWaitHandle pedidoRecusado)
    {
        if (MessageBox.Show("O DisplayOS já está aberto (talvez uma versão anterior).\n\nFechar o que está aberto e abrir este?",
                "DisplayOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        pedidoRecusado.Reset(); // um pedido recusado antes desta vez não realimenta a espera abaixo
        pedidoFechar.Set();
        int v = EsperarSaida(instancia, pedidoRecusado, 6000);
        if (v == 1)
        {
            MessageBox.Show("O DisplayOS aberto está no meio de um teste de frequência. Espere terminar e abra de novo.", "DisplayOS");
            return false;
        }
        if (v == 0) return true;

        Process atual = Process.GetCurrentProcess();
        // Matches by process name, so every other copy of this executable is killed, not just the
        // one holding the mutex. Errors from processes that already exited are ignored.
        foreach (var processo in Process.GetProcessesByName(atual.ProcessName))
            if (processo.Id != atual.Id) { try { processo.Kill(); processo.WaitForExit(3000); } catch { } }
        // A killed process leaves the mutex abandoned, which EsperarSaida counts as 0.
        if (EsperarSaida(instancia, pedidoRecusado, 4000) == 0) return true;
        MessageBox.Show("Não consegui fechar o DisplayOS que está aberto. Feche pelo ícone perto do relógio (botão direito, Sair) e abra de novo.", "DisplayOS");
        return false;
    }

    /// <summary>-1 prazo esgotado · 0 a outra instância fechou (este processo assume) · 1 recusou fechar (escolheu esperar o teste de frequência).</summary>
    static int EsperarSaida(Mutex instancia, EventWaitHandle recusado, int prazoMs)
    {
        try
        {
            // Array order fixes the result: index 0 means this process now owns the mutex, 1 means
            // a refusal. If both are signalled, WaitAny returns the lower index, so an exit wins
            // over a refusal.
            int r = WaitHandle.WaitAny(new WaitHandle[] { instancia, recusado }, prazoMs);
            return r == WaitHandle.WaitTimeout ? -1 : r;
        }
        catch (AbandonedMutexException) { return 0; } // ela caiu sem liberar: a vaga é nossa
    }
}
