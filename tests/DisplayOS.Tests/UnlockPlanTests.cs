using DisplayOS.Core;
using DisplayOS.Core.Plataforma;
using DisplayOS.Core.Unlock;
using OblaLin;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>ConnectionLimits: what can be unlocked, at which rates, by which methods, and what is refused.</summary>
public class UnlockPlanTests
{
    private static readonly AdapterInfo Nvidia = new() { Name = "NVIDIA GeForce RTX 3060" };

    [Fact]
    public void HdmiMonitorCanGoToTheRateItsEdidDeclares()
    {
        var plan = ConnectionLimits.Plan(Sample.Hdmi75(), Nvidia, false);

        Assert.True(plan.Possible);
        Assert.Equal(60, plan.CurrentMaxHz);
        Assert.Equal(75, plan.MonitorMaxHz);
        Assert.Equal([75], plan.Candidates.Select(c => c.Hz));
        Assert.Equal([UnlockMethod.Nvidia, UnlockMethod.EdidOverride], plan.Methods);
        Assert.Equal(Certainty.Inferido, plan.Link!.Certeza);
    }

    [Fact]
    public void AdvancedGoesToTheCableAndFlagsWhatNeedsHdmi20()
    {
        var plan = ConnectionLimits.Plan(Sample.Hdmi75(), null, true);

        Assert.Equal(6, plan.Candidates.Count);
        Assert.Equal(plan.LinkMaxHz, plan.Candidates[0].Hz);
        Assert.All(plan.Candidates, c => Assert.Equal(c.Timing.PixelClockHz > ConnectionLimits.Hdmi14ClockHz, c.AboveConfirmedLink));
        Assert.Contains(plan.Candidates, c => c.Note == "precisa de HDMI 2.0");
        Assert.All(plan.Candidates, c => Assert.True(c.AboveMonitorRange));
    }

    [Fact]
    public void UsbWirelessVirtualNotebookAndVgaAreRefusedWithTheirReason()
    {
        foreach (var kind in new[] { ConnectionType.UsbDisplayLink, ConnectionType.SemFio, ConnectionType.Virtual, ConnectionType.Interna, ConnectionType.Vga })
        {
            var m = Sample.Hdmi75();
            m.Connection = kind;
            var plan = ConnectionLimits.Plan(m, null, true);
            Assert.False(plan.Possible);
            Assert.NotEmpty(plan.Reason);
            Assert.Null(plan.Link);
        }
        var indirect = ConnectionLimits.Plan(Sample.Hdmi75(), new AdapterInfo { Name = "DisplayLink USB Device" }, false);
        Assert.StartsWith("Esta tela sai por um adaptador USB", indirect.Reason);
    }

    [Fact]
    public void WithoutAnEdidRangeOnlyTheAdvancedModeGuesses()
    {
        var m = Sample.Hdmi75();
        m.Edid = null;

        Assert.False(ConnectionLimits.Plan(m, null, false).Possible);
        Assert.StartsWith("Não consegui ler a faixa", ConnectionLimits.Plan(m, null, false).Reason);
        Assert.True(ConnectionLimits.Plan(m, null, true).Possible);
    }

    [Fact]
    public void AtTheMonitorCeilingTheReasonNamesTheMonitor()
    {
        var m = Sample.Hdmi75();
        m.Modes.Add(new DisplayMode(1920, 1080, 75, 32));

        var plan = ConnectionLimits.Plan(m, null, false);

        Assert.False(plan.Possible);
        Assert.StartsWith("Já está no máximo que o monitor declara", plan.Reason);
    }

    [Fact]
    public void ExtremeModeWaitsForAConfirmedHdmi20()
    {
        var plan = ConnectionLimits.ExtremePlan(Sample.Hdmi75(), null, false);
        Assert.False(plan.Possible);
        Assert.StartsWith("Primeiro destrave pelo modo normal", plan.Reason);

        // 2560 × 1440 over a port already passing 400 MHz: HDMI 2.0, whose standard timing stops at 147 Hz.
        var fast = Sample.Monitor("HDMI3", ConnectionType.Hdmi, 2560, 1440, 144, [(2560, 1440, 144)],
            Sample.Edid(Sample.Hd60, 48, 144, 600), 400_000_000);
        var confirmed = ConnectionLimits.ExtremePlan(fast, null, true);
        Assert.True(confirmed.Possible);
        Assert.All(confirmed.Candidates, c => Assert.InRange(c.Timing.PixelClockHz, 1, 624_000_000));
        Assert.All(confirmed.Candidates, c => Assert.True(c.Hz > 147));
        Assert.False(ConnectionLimits.ExtremePlan(Sample.Dp165(), null, false).Possible);
    }

    [Fact]
    public void FullResolutionPlanCreatesTheNativeSizeTheOsDoesNotOffer()
    {
        var m = Sample.Monitor("HDMI2", ConnectionType.Hdmi, 1280, 720, 60, [(1280, 720, 60)],
            Sample.Edid(Sample.Hd60, 48, 75, 170), 74_250_000);

        var plan = ConnectionLimits.FullResPlan(m, null);

        Assert.True(plan.Possible);
        Assert.Equal((1920, 1080), (plan.Width, plan.Height));
        Assert.Equal([60, 50, 40, 30], plan.Candidates.Select(c => c.Hz));
        Assert.Equal("O Windows já oferece a resolução do monitor.", ConnectionLimits.FullResPlan(Sample.Hdmi75(), null).Reason);
    }

    [Fact]
    public void LowerResolutionsKeepTheAspectAndBeatTheNativeTop()
    {
        var m = Sample.Monitor("DP2", ConnectionType.DisplayPort, 3840, 2160, 60, [(3840, 2160, 60), (2560, 1440, 60)],
            Sample.Edid(Sample.Hd60, 48, 60, 600), 533_250_000);

        var lower = ConnectionLimits.LowerResolutions(m, null);
        var top = ConnectionLimits.Plan(m, null, true).Candidates[0].Hz;

        Assert.NotEmpty(lower);
        Assert.All(lower, r => Assert.True(Math.Abs((double)r.Width / r.Height - 16.0 / 9) < 0.05));
        Assert.All(lower, r => Assert.All(r.Hz, hz => Assert.True(hz > top)));
        Assert.DoesNotContain(lower, r => r.Width == 1920 && r.Height == 1200);
    }

    [Fact]
    public void AChosenResolutionPlanStaysWithinTheCableAndAboveTheNative()
    {
        var plan = ConnectionLimits.PlanAtResolution(Sample.Hdmi75(), null, 1280, 720, 144);

        Assert.True(plan.Possible);
        Assert.Equal([144, 120, 110], plan.Candidates.Select(c => c.Hz));
        Assert.All(plan.Candidates, c => Assert.Equal("resolução menor", c.Note));
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 4070", GpuVendor.Nvidia)]
    [InlineData("AMD Radeon RX 6600", GpuVendor.Amd)]
    [InlineData("Intel(R) UHD Graphics 620", GpuVendor.Intel)]
    [InlineData("DisplayLink USB Device", GpuVendor.DisplayLink)]
    [InlineData("Microsoft Basic Display Adapter", GpuVendor.Microsoft)]
    [InlineData(null, GpuVendor.Desconhecido)]
    public void VendorComesFromTheAdapterName(string? name, GpuVendor vendor)
        => Assert.Equal(vendor, ConnectionLimits.DetectVendor(name!));

    [Fact]
    public void EveryVendorEndsWithTheEdidOverride()
    {
        Assert.Equal([UnlockMethod.Amd, UnlockMethod.EdidOverride], ConnectionLimits.MethodsFor(GpuVendor.Amd));
        Assert.Equal([UnlockMethod.EdidOverride], ConnectionLimits.MethodsFor(GpuVendor.Microsoft));
    }

    [Fact]
    public void LabGridMarksWhatIsActiveListedUnlockableAndAboveTheMonitor()
    {
        var rows = LabTable.Build(Sample.Hdmi75(), null!, []);
        var native = rows.First(r => r.Native);
        ModeStatus At(int hz) => native.Cells.First(c => c.Hz == hz).Status;

        Assert.Equal((1920, 1080), (native.Width, native.Height));
        Assert.Equal(ModeStatus.Ativo, At(60));
        Assert.Equal(ModeStatus.Destravavel, At(75));
        Assert.Equal(ModeStatus.AcimaDoMonitor, At(85));
        Assert.Equal(75, native.Best);
    }
}
