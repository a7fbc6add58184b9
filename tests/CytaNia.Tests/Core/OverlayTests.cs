/*
 * Checks OverlayPlacementCalculator on a work area at negative X whose top is 40 px down, covering
 * edge presets with a 24 px margin, custom ratios and their round trip, horizontal anchors, and
 * clamping.
 */
using CytaNia.Core.Overlay;
using CytaNia.Core.Settings;

namespace CytaNia.Tests.Core;

public class OverlayPlacementTests
{
    /// <summary>
    /// Spans X from -1920 to 0 and Y from 40 to 1080.
    /// </summary>
    private static readonly ScreenRect Area = new(-1920, 40, 1920, 1040);

    [Fact]
    public void PresetsSitAtTheirEdgeInsideTheMargin()
    {
        // BottomCenter gives X = -1920 + (1920 - 200) / 2 = -1060 and Y = 40 + 1040 - 50 - 24 =
        // 1006, and TopRight gives X = 0 - 200 - 24 = -224 and Y = 40 + 24 = 64.
        Assert.Equal(new ScreenRect(-1060, 1006, 200, 50), OverlayPlacementCalculator.Calculate(OverlayPlacement.BottomCenter, Area, 200, 50, null, null, 24));
        Assert.Equal(new ScreenRect(-224, 64, 200, 50), OverlayPlacementCalculator.Calculate(OverlayPlacement.TopRight, Area, 200, 50, null, null, 24));
        // Presets ignore the ratios, and Custom with no ratios lands where BottomCenter does.
        Assert.Equal(new ScreenRect(-1896, 1006, 200, 50), OverlayPlacementCalculator.Calculate(OverlayPlacement.BottomLeft, Area, 200, 50, 0.9, 0.9, 24));
        Assert.Equal(new ScreenRect(-1060, 1006, 200, 50), OverlayPlacementCalculator.Calculate(OverlayPlacement.Custom, Area, 200, 50, null, null, 24));
    }

    [Fact]
    public void CustomRatiosRoundTripAndAnchorFollowsTheThird()
    {
        // Ratios spread over the free space without the margin: X = -1920 + 0.25 × (1920 - 200) =
        // -1490 and Y = 40 + 0.5 × (1040 - 50) = 535.
        var placed = OverlayPlacementCalculator.Calculate(OverlayPlacement.Custom, Area, 200, 50, 0.25, 0.5, 24);
        Assert.Equal(new ScreenRect(-1490, 535, 200, 50), placed);
        Assert.Equal((0.25, 0.5), OverlayPlacementCalculator.ToRatios(placed, Area));
        Assert.Equal(HorizontalAnchor.Left, OverlayPlacementCalculator.AnchorFor(placed, Area));
        Assert.Equal(HorizontalAnchor.Center, OverlayPlacementCalculator.AnchorFor(placed with { X = -1060 }, Area));
        Assert.Equal(HorizontalAnchor.Right, OverlayPlacementCalculator.AnchorFor(placed with { X = -300 }, Area));
    }

    [Fact]
    public void ClampKeepsTheSizeAndAlignsOversizeToTopLeft()
    {
        // Clamp moves the rect inside while keeping its size: X 50 becomes 0 - 200 = -200 and Y
        // 2000 becomes 1080 - 50 = 1030.
        Assert.Equal(new ScreenRect(-200, 1030, 200, 50), OverlayPlacementCalculator.Clamp(new ScreenRect(50, 2000, 200, 50), Area));
        // A 3000 px width cannot fit in 1920, so the rect is pinned to the left edge, and Y 0 is
        // raised to the top at 40.
        Assert.Equal(new ScreenRect(-1920, 40, 3000, 50), OverlayPlacementCalculator.Clamp(new ScreenRect(0, 0, 3000, 50), Area));
        // Ratios are clamped to 0–1: a rect past the right edge gives 1.0, and one above the top
        // gives 0.0.
        Assert.Equal((1.0, 0.0), OverlayPlacementCalculator.ToRatios(new ScreenRect(500, -100, 200, 50), Area));
    }
}
