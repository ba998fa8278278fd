using System.Reflection;
using System.Windows.Forms;
using DisplayOS.App.Native;
using DisplayOS.Core;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>Activation and every licensed job against the licence server stand-in, from the bridge.</summary>
[Collection("programa")]
public class LicenceTests(SampleMachine app)
{
    private const string Gate = "Perfis fazem parte da licença. Ative em Configurações.";

    [Fact]
    public void ActivationChecksTheCodeBeforeAskingAndShowsTheServersRefusal()
    {
        var malformed = app.Data("activate", new { code = "DSOS-12" })!;
        Assert.StartsWith("Esse código não está completo", (string?)malformed["message"]);

        var refused = app.Data("activate", new { code = "dsos-ab12-cd34-ef56" })!;
        Assert.False((bool)refused["ok"]!);
        Assert.Equal("Este código de ativação não foi reconhecido.", (string?)refused["message"]);
        Assert.False((bool)refused["state"]!["license"]!["active"]!);
    }

    [Fact]
    public void WithoutALicenceRenewRemoveUpdateAndExplainOfferNothing()
    {
        Assert.Equal("Sem licença para confirmar.", (string?)app.Data("licenseRenew")!["message"]);
        Assert.False((bool)app.Data("licenseRemove")!["license"]!["active"]!);
        Assert.Null(app.Data("update"));
        Assert.False((bool)app.Data("openUpdate")!);
        Assert.Equal("Ative a licença para usar a explicação por IA.", (string?)app.Data("explain", new { id = Screens.Hdmi })!["error"]);
    }

    [Fact]
    public void TheConfirmationAtStartChangesNothing()
    {
        var from = app.Seen();
        var confirm = typeof(MainForm).GetMethod("EnsureLicenseAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        app.OnUi(() => (Task)confirm.Invoke(app.Form, null)!).GetAwaiter().GetResult();

        app.WaitFor(m => (string?)m["ev"] == "refresh", 10, from);
        Assert.False(app.Core.License.Active || app.Core.License.Expired);
    }

    [Fact]
    public void EveryLicensedJobStopsAtItsGate()
    {
        foreach (var verb in new[] { "profileTemplate", "profileCapture", "profileSave", "profileApply" })
            Assert.Equal(Gate, (string?)app.Ask(verb, new { kind = "jogo", name = "Jogo", id = "x" })["error"]);
        Assert.Equal("Ative a licença para destravar.", (string?)app.Data("unlockRun", new { id = Screens.Hdmi })!["message"]);
        Assert.StartsWith("O Controle do Monitor faz parte da licença", (string?)app.Data("ddcSet", new { id = Screens.Hdmi, code = 0x10, value = 10 })!["message"]);
        Assert.StartsWith("O Controle do Monitor faz parte da licença", (string?)app.Data("ddcAll", new { code = 0x10, percent = 10 })!["message"]);
        // The tray and the hotkeys apply profiles without the page.
        Assert.Equal("Esta função faz parte da licença. Ative em Configurações.", app.Core.ApplyProfileAsync(new Profile { Name = "Jogo" }).GetAwaiter().GetResult());
        Assert.Empty(app.Core.Profiles);
    }

    [Fact]
    public void ProfilesDeleteAndPickProgramStillAnswer()
    {
        Assert.False((bool)app.Data("profiles")!["licensed"]!);
        Assert.True((bool)app.Data("profileDelete", new { id = "nenhum" })!);
        app.CloseDialogWhenShown<Form>();
        Assert.Null(app.Data("pickProgram"));
    }
}

/// <summary>SmartWindows: window rules kept in the settings and applied when screens come and go.</summary>
[Collection("programa")]
public class WindowRuleTests
{
    private readonly SampleMachine app;

    public WindowRuleTests(SampleMachine app)
    {
        this.app = app;
        SampleMachine.ResetMachine();
    }

    private void ScreensChanged() => app.OnUi(() => { app.Form.Smart.DisplaysChanged(); return 0; });

    [Fact]
    public void AWindowGoesToItsRulesScreenWhenThatScreenIsPluggedBackIn()
    {
        var rules = app.Data("smartRuleSet", new { process = "notepad", monitorId = Screens.Dp, mode = "esquerda" })!["rules"]!;
        Assert.Equal("27GL850", (string?)rules[0]!["monitorName"]);
        try
        {
            SampleMachine.Plug(@"\\.\DISPLAY2", false);
            ScreensChanged();
            Thread.Sleep(2500);
            var from = app.Seen();
            SampleMachine.Plug(@"\\.\DISPLAY2", true);
            ScreensChanged();
            app.WaitFor(m => (string?)m["ev"] == "conn", 20, from);

            var notepad = app.Core.Windows.OpenWindows().First(w => w.Process == "notepad");
            Win32.RECT r = default;
            for (var i = 0; i < 50 && r.Left != 1913; i++) { Thread.Sleep(100); Win32.GetWindowRect(notepad.Handle, out r); }
            // The left half of the DisplayPort screen, widened by the window's invisible borders.
            Assert.Equal((1913, 0, 3207, 1447), (r.Left, r.Top, r.Right, r.Bottom));
        }
        finally
        {
            Assert.Empty(app.Data("smartRuleDelete", new { process = "notepad" })!["rules"]!.AsArray());
        }
    }
}
