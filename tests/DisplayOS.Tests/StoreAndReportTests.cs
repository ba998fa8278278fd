using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using OblaLin;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>The data store's files and .bak fallback, the advice and the text report.</summary>
public class StoreAndReportTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "displayos-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ACorruptFileFallsBackToThePreviousWrite()
    {
        var store = new DataStore(_dir);
        store.SaveProfiles([new Profile { Name = "Trabalho", Hotkey = 1, Controls = [new MonitorControls { MonitorId = "DP1", Brightness = 40 }] }]);
        store.SaveProfiles([new Profile { Name = "Jogo", Hotkey = 2 }]);

        File.WriteAllText(store.ProfilesPath, "{ quebrado");
        var loaded = new DataStore(_dir).LoadProfiles();

        Assert.Equal("Trabalho", Assert.Single(loaded).Name);
        Assert.Equal(40, loaded[0].Controls[0].Brightness);
        Assert.DoesNotContain("IsEmpty", File.ReadAllText(store.ProfilesPath + ".bak"));
    }

    [Fact]
    public void MissingFilesGiveEmptyDefaults()
    {
        var store = new DataStore(_dir);

        Assert.Empty(store.LoadLab());
        Assert.Equal(15, store.LoadSettings().RevertSeconds);
        Assert.Null(store.ReadLicense());
        File.WriteAllText(store.ClockPath, "nada");
        Assert.Equal(0, store.ReadClock());
    }

    [Fact]
    public void LabIsNewestFirstAndHistoryKeepsThirty()
    {
        var store = new DataStore(_dir);
        store.AddLab(new LabTestResult { Hz = 75 });
        store.AddLab(new LabTestResult { Hz = 85, Method = DisplayOS.Core.Unlock.UnlockMethod.Amd });
        for (var i = 0; i < 31; i++) store.AddHistory(new HistoryEntry { Reason = "r" + i });

        Assert.Equal([85, 75], store.LoadLab().Select(l => l.Hz));
        Assert.Equal(DisplayOS.Core.Unlock.UnlockMethod.Amd, store.LoadLab()[0].Method);
        Assert.Equal(30, store.LoadHistory().Count);
        Assert.Equal("r30", store.LoadHistory()[0].Reason);
        store.ClearLab();
        Assert.Empty(store.LoadLab());
    }

    [Fact]
    public void AFastMonitorOnTheUsbAdapterIsToldToSwapCables()
    {
        var usb = Sample.Monitor("USB1", ConnectionType.UsbDisplayLink, 1920, 1080, 60, [(1920, 1080, 60)], Sample.Edid(Sample.Hd60, 48, 144, 400));
        var hdmi = Sample.Monitor("HDMI1", ConnectionType.Hdmi, 1920, 1080, 60, [(1920, 1080, 60)], Sample.Edid(Sample.Hd60, 48, 60, 170), 148_500_000);

        var advice = AdapterAdvisor.Advise([usb, hdmi], []);

        Assert.Equal(Verdict.Trocar, advice[0].Kind);
        Assert.Equal("Troque os cabos: USB1 ↔ HDMI1", advice[0].Title);
        Assert.Equal(Verdict.Aviso, Assert.Single(AdapterAdvisor.Advise([], [])).Kind);
    }

    [Fact]
    public void UnlockableMonitorGetsAnUnlockAdviceAndTheReportSaysSo()
    {
        var m = Sample.Hdmi75();
        var gpu = new AdapterInfo { Name = "NVIDIA GeForce RTX 3060" };
        var usb = new AdapterInfo { Name = "DisplayLink USB Device" };
        m.AdapterName = gpu.Name;

        Assert.Contains(AdapterAdvisor.Advise([m], [gpu]), a => a.Action == PrimaryAction.Destravar && a.MonitorId == "HDMI1");
        var text = DiagnosticReport.Build([m], [gpu, usb], "PC", "Windows 11");

        Assert.Contains("DESTRAVAR: dá para testar até 75 Hz", text);
        Assert.Contains("métodos: NVIDIA (ferramenta oficial) → Universal (EDID no registro do Windows)", text);
        Assert.Contains("      1920 × 1080: 60, 50 Hz", text);
        Assert.Contains("[adaptador USB DisplayLink]", text);
        Assert.Contains("Há adaptador de vídeo USB", text);
    }

    [Fact]
    public void PortLimitIsConfirmedOnlyWhenHdmiPassesTheOldCeiling()
    {
        var m = Sample.Hdmi75();
        Assert.Equal(Certainty.Inferido, VideoPortDiagnostics.PortLimit(m).Certainty);
        m.PixelRate = 594_000_000;
        Assert.Equal(Certainty.Confirmado, VideoPortDiagnostics.PortLimit(m).Certainty);
        Assert.Equal(ConnectionType.Interna, VideoPortDiagnostics.FromOutputTechnology(VideoPortDiagnostics.OT_INTERNAL));
        Assert.Equal(ConnectionType.Desconhecida, VideoPortDiagnostics.FromOutputTechnology(99));
    }
}
