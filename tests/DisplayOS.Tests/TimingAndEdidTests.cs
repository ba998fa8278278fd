using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using DisplayOS.Core.Unlock;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>Timing formulas, EDID parsing, the descriptor codec and the EDID editor.</summary>
public class TimingAndEdidTests
{
    [Fact]
    public void CvtRb2KeepsAnExactTenKilohertzClock()
    {
        var t = TimingFormulas.CvtRb2(1920, 1080, 60);

        Assert.Equal(133_320_000, t.PixelClockHz);
        Assert.Equal((2000, 1111), (t.HTotal, t.VTotal));
        Assert.Equal(60, Sample.Hd60.RefreshHz, 6);
    }

    [Fact]
    public void TheOtherFormulasRoundTheirOwnWay()
    {
        var rb = TimingFormulas.CvtRb(1920, 1080, 60);
        Assert.Equal(0, rb.PixelClockHz % 250_000);
        Assert.True(rb.RefreshHz <= 60);

        var tight = TimingFormulas.ReducedBlankingV1(1920, 1080, 144, true);
        var loose = TimingFormulas.ReducedBlankingV1(1920, 1080, 144, false);
        Assert.True(tight.PixelClockHz < loose.PixelClockHz);
        Assert.Equal("Intervalo mínimo", tight.Formula);
        Assert.Throws<ArgumentOutOfRangeException>(() => TimingFormulas.CvtRb2(0, 1080, 60));
    }

    [Fact]
    public void LowestLockedRefreshIsTheLastRateUnderTheClock()
    {
        var hz = TimingFormulas.LowestLockedRefresh(1920, 1080, TimingFormulas.CvtRb2(1920, 1080, 75).PixelClockHz, TimingFormulas.CvtRb2);

        Assert.Equal(75, hz);
        Assert.Equal(0, TimingFormulas.LowestLockedRefresh(3840, 2160, 1_000_000, TimingFormulas.CvtRb2));
    }

    [Theory]
    [InlineData(1920, 1080, 5)]
    [InlineData(1920, 1200, 6)]
    [InlineData(1280, 1024, 7)]
    [InlineData(2560, 1080, 10)]
    public void AspectCodeFollowsTheCvtTable(int w, int h, int code) => Assert.Equal(code, TimingFormulas.AspectCode(w, h));

    [Fact]
    public void ParseReadsIdentityNativeModeAndRange()
    {
        var e = EdidParser.Parse(Sample.Edid(Sample.Hd60, 48, 75, 170));

        Assert.True(e.Valid);
        Assert.Equal("SAM", e.Manufacturer);
        Assert.Equal(0x0D30, e.ProductCode);
        Assert.Equal("TESTE24", e.Name);
        Assert.Equal(2022, e.Year);
        Assert.Equal(24.0, e.DiagonalInches);
        Assert.Equal(new DisplayMode(1920, 1080, 60, 32), e.Native);
        Assert.Equal(148.5, e.NativePixelClockMHz);
        Assert.Equal((48, 75, 170), (e.MinVHz, e.MaxVHz, e.MaxPixelClockMHz));
    }

    [Fact]
    public void ABadChecksumOrHeaderIsNotValid()
    {
        var bytes = Sample.Edid(Sample.Hd60, 48, 75, 170);
        bytes[20] ^= 1;
        Assert.False(EdidParser.Parse(bytes).Valid);
        bytes[0] = 1;
        Assert.Equal("", EdidParser.Parse(bytes).Manufacturer);
        Assert.False(EdidParser.Parse(new byte[10]).Valid);
    }

    [Fact]
    public void RegistryPathComesFromTheDevicePath()
    {
        Assert.Equal(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM5B08\5&358e4953&0&UID4352\Device Parameters",
            EdidParser.RegistryKeyPath(@"\\?\DISPLAY#GSM5B08#5&358e4953&0&UID4352#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}"));
        Assert.Null(EdidParser.RegistryKeyPath(@"\\?\USB#VID_17E9#x#y"));
        Assert.Null(EdidParser.RegistryKeyPath(null!));
    }

    [Fact]
    public void DescriptorRoundTripsAndRefusesWhatDoesNotFit()
    {
        var t = TimingFormulas.CvtRb2(2560, 1440, 144);
        var back = EdidEditor.ReadDescriptor(EdidEditor.BuildDescriptor(t), 0);

        Assert.Equal(t with { Formula = "EDID" }, back);
        Assert.Throws<ArgumentException>(() => EdidEditor.BuildDescriptor(TimingFormulas.CvtRb2(3840, 2160, 144)));
    }

    [Fact]
    public void AddModeCreatesACtaBlockRaisesTheLimitsAndFixesChecksums()
    {
        var t = TimingFormulas.CvtRb2(1920, 1080, 75);
        var (edid, error) = EdidEditor.AddMode(Sample.Edid(Sample.Hd60, 48, 60, 150), t);

        Assert.Null(error);
        Assert.Equal(256, edid.Length);
        Assert.True(EdidEditor.ChecksumOk(edid, 0) && EdidEditor.ChecksumOk(edid, 1));
        var parsed = EdidParser.Parse(edid);
        Assert.Equal(1, parsed.Extensions);
        Assert.Contains(parsed.DetailedModes, d => d.M == new DisplayMode(1920, 1080, 75, 32));
        Assert.Equal(75, parsed.MaxVHz);
        Assert.Equal(new DisplayMode(1920, 1080, 60, 32), parsed.Native);

        // Adding the same mode again reuses its slot instead of writing a duplicate.
        var (again, _) = EdidEditor.AddMode(edid, t);
        Assert.Equal(edid.Length, again.Length);
        Assert.Equal(2, EdidParser.Parse(again).DetailedModes.Count);
    }

    [Fact]
    public void AddModeRefusesADamagedEdid()
    {
        var bytes = Sample.Edid(Sample.Hd60, 48, 60, 150);
        bytes[20] ^= 1;

        Assert.Contains("soma de conferência", EdidEditor.AddMode(bytes, TimingFormulas.CvtRb2(1920, 1080, 75)).erro);
        Assert.Equal("EDID ausente ou incompleto.", EdidEditor.AddMode(null!, Sample.Hd60).erro);
    }

    [Fact]
    public void FixChecksumMakesTheBlockSumToZero()
    {
        var block = new byte[128];
        block[0] = 0xA5; block[1] = 0x03;
        EdidEditor.FixChecksum(block, 0);
        Assert.Equal(0x58, block[127]);
        Assert.True(EdidEditor.ChecksumOk(block, 0));
    }
}
