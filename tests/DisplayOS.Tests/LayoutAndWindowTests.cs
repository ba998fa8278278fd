using DisplayOS.Core;
using DisplayOS.Core.Telas;
using OblaLin;
using Xunit;

namespace DisplayOS.Tests;

/// <summary>Mode grouping and best mode, layout packing, connection issues and plans, window matching and placement.</summary>
public class LayoutAndWindowTests
{
    private static MonitorPlacement Slot(string id, int x, int w, int h, bool primary, int rotation = 0)
        => new() { MonitorId = id, Name = id, X = x, Width = w, Height = h, Hz = 60, Primary = primary, Rotation = rotation };

    [Fact]
    public void ModesGroupBySizeLargestFirstAndDropLowColour()
    {
        var modes = new[] { new DisplayMode(1920, 1080, 60, 32), new DisplayMode(1920, 1080, 144, 32), new DisplayMode(2560, 1440, 60, 32), new DisplayMode(3840, 2160, 30, 16) };

        var groups = ModeCatalog.GroupModes(modes);

        Assert.Equal([(2560, 1440), (1920, 1080)], groups.Select(g => (g.w, g.h)));
        Assert.Equal([144, 60], groups[1].rates);
    }

    [Fact]
    public void BestModeIsTheNativeSizeAtItsHighestRateElseTheLargest()
    {
        var m = Sample.Dp165();
        m.Modes.Add(new DisplayMode(2560, 1440, 30, 32));

        Assert.Equal(new DisplayMode(1920, 1080, 144, 32), ModeCatalog.BestMode(m));
        m.Edid = null;
        Assert.Equal(new DisplayMode(2560, 1440, 30, 32), ModeCatalog.BestMode(m));
        Assert.True(ModeCatalog.Supports(m, 1920, 1080, 120));
        Assert.False(ModeCatalog.Supports(m, 1920, 1080, 75));
    }

    [Fact]
    public void PackingPutsThePrimaryAtZeroWithoutTouchingTheCallersItems()
    {
        var a = Slot("A", 500, 1920, 1080, false);
        var b = Slot("B", 3000, 2560, 1440, true);

        var packed = DisplayLayout.Normalize([b, a]);

        Assert.Equal([-1920, 0], packed.Select(p => p.X));
        Assert.Equal(500, a.X);
        Assert.True(DisplayLayout.Normalize([Slot("C", 0, 10, 10, false)])[0].Primary);
    }

    [Fact]
    public void RotatingSwapsSidesOnlyBetweenLandscapeAndPortrait()
    {
        var s = Slot("A", 0, 1920, 1080, true);
        DisplayLayout.SetRotation(s, 90);
        Assert.Equal((1080, 1920), (s.Width, s.Height));
        DisplayLayout.SetRotation(s, 270);
        Assert.Equal((1080, 1920), (s.Width, s.Height));
    }

    [Fact]
    public void BuildingALayoutUsesEachMonitorsBestModeTurnedWithTheSlot()
    {
        var m = Sample.Dp165();
        var layout = LayoutTemplate.Build([m], [Slot("DP1", 0, 1920, 1080, true, 90)], false);

        Assert.Equal((1080, 1920, 144), (layout[0].Width, layout[0].Height, layout[0].Hz));
        Assert.Equal(60, LayoutTemplate.Build([m], [Slot("gone", 0, 800, 600, true)], true)[0].Hz);
    }

    [Fact]
    public void ConnectionIssuesComeInOrder()
    {
        var mirrored = Sample.Hdmi75();
        var twin = Sample.Dp165();
        twin.GdiName = mirrored.GdiName;
        var low = Sample.Monitor("DP3", ConnectionType.DisplayPort, 1920, 1080, 60, [(1920, 1080, 60), (1920, 1080, 144), (2560, 1440, 60)]);

        var issues = ConnRules.Detect([mirrored, twin, low]);

        Assert.Equal(["duplicadas", "resolucao"], issues.Select(i => i.Kind));
        var slow = Sample.Dp165();
        slow.Hz = 60;
        Assert.Equal("frequencia", Assert.Single(ConnRules.Detect([slow])).Kind);
    }

    [Fact]
    public void SameMonitorsWithDifferentScalesAreReported()
    {
        var a = Sample.Dp165();
        var b = Sample.Dp165();
        b.Id = "DP9"; b.GdiName = @"\\.\DP9";

        var issues = ConnRules.Detect([a, b], new Dictionary<string, double> { ["DP1"] = 1.0, ["DP9"] = 1.25 });

        Assert.Equal("escala", Assert.Single(issues).Kind);
        Assert.Empty(ConnRules.Detect([a, b], new Dictionary<string, double> { ["DP1"] = 1.25, ["DP9"] = 1.2499 }));
    }

    [Fact]
    public void PlanModesAppliesBestModesAndRepacksSideBySideScreens()
    {
        var a = Sample.Dp165();
        a.Hz = 60;
        var (layout, applied) = ConnRules.PlanModes([Slot("DP1", 0, 1920, 1080, true), Slot("HDMI1", 1920, 1920, 1080, false)], [a, Sample.Hdmi75()], ["DP1"]);

        Assert.Equal(144, layout.First(s => s.MonitorId == "DP1").Hz);
        Assert.Equal(60, layout.First(s => s.MonitorId == "HDMI1").Hz);
        Assert.Equal(["DP1: 1920 × 1080 a 144 Hz"], applied);
    }

    [Fact]
    public void PlanLayoutOrdersLeftToRightAndStandsScreensUp()
    {
        var a = Sample.Dp165();
        var b = Sample.Hdmi75();
        var snapshot = new List<MonitorPlacement> { Slot("DP1", 0, 1920, 1080, true), Slot("HDMI1", 1920, 1920, 1080, false) };
        var asked = new HashSet<string> { a.GdiName, b.GdiName };

        var (layout, applied) = ConnRules.PlanLayout(snapshot, [a, b], [b.GdiName, a.GdiName], new HashSet<string> { b.GdiName }, asked);

        var hdmi = layout.First(s => s.MonitorId == "HDMI1");
        Assert.Equal((90, 1080, 1920), (hdmi.Rotation, hdmi.Width, hdmi.Height));
        Assert.True(hdmi.X < layout.First(s => s.MonitorId == "DP1").X);
        Assert.Equal(["HDMI1: em pé", "Ordem: HDMI1 · DP1"], applied);
    }

    [Fact]
    public void SignatureIgnoresOrderAndRepeats()
    {
        var a = Sample.Dp165();
        var b = Sample.Hdmi75();
        Assert.Equal(ConnRules.Signature([a, b]), ConnRules.Signature([b, a, b]));
        Assert.Equal(("DP1|HDMI1", "DP1 + HDMI1"), ConnRules.Signature([b, a]));
    }

    [Fact]
    public void PlaceWindowFillsHalvesAndKeepsTheRelativeCentre()
    {
        var from = new Box(0, 0, 1920, 1040);
        var to = new Box(1920, 0, 3840, 1040);
        var rc = new Box(553, 100, 1367, 700);
        var vis = new Box(560, 100, 1360, 693);

        Assert.Equal(new Box(1913, 0, 2887, 1047), ConnRules.PlaceWindow(rc, vis, from, to, "esquerda", 1));
        Assert.Equal(new Box(2473, 100, 3287, 700), ConnRules.PlaceWindow(rc, vis, from, to, "manter", 1));
        // A window larger than the target is cut to it, and it stays inside.
        Assert.Equal(new Box(1920, 0, 3840, 1040), ConnRules.PlaceWindow(new Box(0, 0, 4000, 3000), vis, from, to, "manter", 1));
    }

    [Fact]
    public void WindowRulesMatchByProcessAndFixedSizeWindowsStayPut()
    {
        var rules = new[] { new WindowRule { Process = "chrome", Mode = "esquerda" } };

        Assert.Same(rules[0], ConnRules.RuleFor(rules, "CHROME"));
        Assert.Null(ConnRules.RuleFor(null, "chrome"));
        Assert.Equal("esquerda", ConnRules.EffectiveMode("esquerda", true));
        Assert.Equal("manter", ConnRules.EffectiveMode("esquerda", false));
        Assert.Equal("manter", ConnRules.EffectiveMode("lado", true));
    }

    [Fact]
    public void RelativeRectsAreClampedAndComeBackAtLeastMinimumSize()
    {
        var work = new Box(0, 0, 1920, 1080);

        var rel = Normalized.Of(new Box(-500, 0, 960, 540), work);
        Assert.Equal((-0.05, 0.5), (rel.L, rel.R));
        Assert.Equal(new Box(960, 540, 1160, 660), Normalized.From(new RelRect { L = .5, T = .5, R = .5, B = .5 }, work));
        Assert.Equal(new Box(1900, 0, 1920, 120), Normalized.From(new RelRect { L = 1900 / 1920.0, T = 0, R = 1, B = 0 }, work));
    }

    [Fact]
    public void ProfileWindowsMatchTheBestOpenWindowOnce()
    {
        var saved = new List<WindowItem>
        {
            new() { Process = "code", Title = "notas - projeto", ClassName = "Chrome_WidgetWin_1" },
            new() { Process = "code", Title = "outro" },
        };
        var open = new List<OpenWindow>
        {
            new(1, "Code", "", "outro", "x"),
            new(2, "code", "", "notas - projeto", "Chrome_WidgetWin_1"),
            new(3, "notepad", "", "notas - projeto", "Chrome_WidgetWin_1"),
        };

        var pairs = ProfileMatcher.Match(saved, open);

        Assert.Equal([(0, 2), (1, 1)], pairs.Select(p => (saved.IndexOf(p.Reg), (int)p.Open.Handle)));
        Assert.Equal(55, ProfileMatcher.Score(saved[0], open[1]));
        Assert.Equal(0.5, ProfileMatcher.TitleOverlap("foo - bar", "foo baz"));
    }
}
