using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using OblaLin;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>LimitadorHz.Diagnosticar: the verdict, the causes and the best fix.</summary>
public class DiagnosisTests
{
    private static readonly DateTime Now = new(2026, 12, 1);

    [Fact]
    public void HdmiMonitorMissingItsEdidRateGetsTheMissingModeCauseAndAnUnlock()
    {
        var d = LimitadorHz.Diagnosticar(Sample.Hdmi75(), null, [], false, Now);

        Assert.Equal(Limiter.ModoDeVideo, d.Verdict);
        Assert.Contains(d.Causes, c => c.Title == "Falta o modo de 75 Hz na lista do monitor");
        Assert.Equal(SuggestedAction.Destravar, d.BestFix!.Action);
        Assert.Equal(75, d.BestFix.Hz);
        Assert.Single(d.Ceilings, c => c.Limiting);
    }

    [Fact]
    public void ARateTheOsAlreadyListsIsAnOptimizeNotAnUnlock()
    {
        var m = Sample.Dp165();
        m.Hz = 60;

        var d = LimitadorHz.Diagnosticar(m, null, [], false, Now);

        Assert.Equal(Limiter.ModoDeVideo, d.Verdict);
        Assert.Equal(SuggestedAction.Otimizar, d.BestFix!.Action);
        Assert.Equal(95, d.Causes[0].Chance);
    }

    [Fact]
    public void ARefusedRateLowersTheUnlockBelowIt()
    {
        var m = Sample.Dp165();
        var refused = new LabTestResult
        {
            MonitorId = m.Id, Connection = VideoPortDiagnostics.Describe(m.Connection),
            Width = 1920, Height = 1080, Hz = 165, Outcome = TestOutcome.RecusadoPeloDriver
        };

        Assert.Equal(165, LimitadorHz.Diagnosticar(m, null, [], false, Now).BestFix!.Hz);
        var d = LimitadorHz.Diagnosticar(m, null, [refused], false, Now);

        Assert.Equal(160, d.BestFix!.Hz);
        Assert.Contains(d.Causes, c => c.Title == "O driver recusou modos testados aqui");
    }

    [Fact]
    public void TestsFromAnotherConnectionOrMeasurementsAreNotEvidence()
    {
        var m = Sample.Dp165();
        var other = new LabTestResult { MonitorId = m.Id, Connection = "HDMI", Width = 1920, Height = 1080, Hz = 165, Outcome = TestOutcome.RecusadoPeloDriver };

        Assert.Equal(165, LimitadorHz.Diagnosticar(m, null, [other], false, Now).BestFix!.Hz);
    }

    [Fact]
    public void UsbAdapterIsTheLimitAndSiliconMotionAbove1440pBlursTheImage()
    {
        var m = Sample.Monitor("USB1", ConnectionType.UsbDisplayLink, 3840, 2160, 60, [(3840, 2160, 60)]);
        var sm = new AdapterInfo { Name = "USB Display", DeviceId = @"USB\VID_090C&PID_1234" };

        var plain = LimitadorHz.Diagnosticar(m, null, [], false, Now);
        var blurred = LimitadorHz.Diagnosticar(m, sm, [], false, Now);

        Assert.Equal(Limiter.Adaptador, plain.Verdict);
        Assert.Equal(SuggestedAction.TrocarConexao, plain.BestFix!.Action);
        Assert.Equal(97, blurred.Causes[0].Chance);
        Assert.StartsWith("A imagem fica borrada", blurred.Headline);
    }

    [Fact]
    public void NotebookPanelIsLeftAlone()
    {
        var m = Sample.Monitor("LVDS", ConnectionType.Interna, 1920, 1080, 60, [(1920, 1080, 60), (1920, 1080, 144)]);

        var d = LimitadorHz.Diagnosticar(m, null, [], false, Now);

        Assert.Equal(Limiter.Monitor, d.Verdict);
        Assert.Single(d.Causes);
        Assert.Equal(SuggestedAction.Otimizar, d.BestFix!.Action);
    }

    [Fact]
    public void ResolutionBelowNativeComesBeforeAnyHz()
    {
        var m = Sample.Monitor("HDMI2", ConnectionType.Hdmi, 1280, 720, 60, [(1280, 720, 60)],
            Sample.Edid(Sample.Hd60, 48, 75, 170), 74_250_000);

        var d = LimitadorHz.Diagnosticar(m, null, [], false, Now);

        Assert.Equal(Limiter.Conexao, d.Verdict);
        Assert.Equal("Resolução abaixo da do monitor", d.Causes[0].Title);
        // Windows does not list 1920 × 1080 here, so the fix creates it.
        Assert.Equal(SuggestedAction.Destravar, d.BestFix!.Action);
        Assert.Equal(1920, d.BestFix.Width);
    }

    [Fact]
    public void OldDriverAndAMeasurementThatDisagreesAreCauses()
    {
        var m = Sample.Hdmi75();
        var ad = new AdapterInfo { Name = "NVIDIA GeForce GTX 1060", DriverVersion = "31.0", DriverDate = Now.AddDays(-800) };
        var measured = new LabTestResult { MonitorId = m.Id, Width = 1920, Height = 1080, Outcome = TestOutcome.Medicao, MeasuredHz = 50, WindowsHz = 60 };

        var d = LimitadorHz.Diagnosticar(m, ad, [measured], false, Now);

        Assert.Contains(d.Causes, c => c.Title == "Driver de vídeo antigo");
        Assert.Contains(d.Causes, c => c.Title == "A frequência medida não bate com a do Windows");
        Assert.Contains(d.OtherFixes, f => f.Action == SuggestedAction.AtualizarDriver);
        Assert.DoesNotContain(d.OtherFixes, f => f.Action == SuggestedAction.Medir);
    }

    [Theory]
    [InlineData(1920, 1080, 2560, 1080, true)]
    [InlineData(2560, 1440, 3840, 2160, true)]
    [InlineData(1920, 1080, 2560, 1440, false)]
    [InlineData(2560, 1440, 2560, 1440, false)]
    public void BelowNativeIsAnotherAspectOrUnderHalfTheArea(int w, int h, int nw, int nh, bool below)
        => Assert.Equal(below, LimitadorHz.BelowNative(w, h, nw, nh));
}
