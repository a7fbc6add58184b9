using CytaNia.Core.Settings;

namespace CytaNia.Core.Overlay;

/// <summary>A rectangle in screen pixels.</summary>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
}

/// <summary>Which edge of the badge stays put when its width changes.</summary>
public enum HorizontalAnchor
{
    Left,
    Center,
    Right
}

/// <summary>
/// Where the listening badge goes on a monitor's work area, in screen pixels.
/// </summary>
public static class OverlayPlacementCalculator
{
    /// <summary>
    /// The badge origin for a preset, or for Custom the stored position ratios (the default preset
    /// when none are stored), always inside the area.
    /// </summary>
    public static ScreenRect Calculate(OverlayPlacement placement, ScreenRect area, double width, double height,
        double? xRatio, double? yRatio, double margin)
    {
        if (placement == OverlayPlacement.Custom)
        {
            if (xRatio is { } rx && yRatio is { } ry)
            {
                return Clamp(new ScreenRect(
                    area.X + Math.Clamp(rx, 0, 1) * (area.Width - width),
                    area.Y + Math.Clamp(ry, 0, 1) * (area.Height - height), width, height), area);
            }
            placement = OverlayPlacement.BottomCenter;
        }

        var x = placement switch
        {
            OverlayPlacement.BottomLeft or OverlayPlacement.TopLeft => area.X + margin,
            OverlayPlacement.BottomRight or OverlayPlacement.TopRight => area.Right - width - margin,
            _ => area.X + (area.Width - width) / 2,
        };
        var y = placement is OverlayPlacement.TopCenter or OverlayPlacement.TopLeft or OverlayPlacement.TopRight
            ? area.Y + margin
            : area.Y + area.Height - height - margin;
        return Clamp(new ScreenRect(x, y, width, height), area);
    }

    /// <summary>Shifts the rectangle inside the area, keeping its size; one larger than the area aligns left/top.</summary>
    public static ScreenRect Clamp(ScreenRect rect, ScreenRect area)
    {
        var x = Math.Max(area.X, Math.Min(rect.X, area.Right - rect.Width));
        var y = Math.Max(area.Y, Math.Min(rect.Y, area.Y + area.Height - rect.Height));
        return rect with { X = x, Y = y };
    }

    /// <summary>The rectangle's position within the area's free space, 0..1; the inverse of Calculate's Custom branch.</summary>
    public static (double X, double Y) ToRatios(ScreenRect rect, ScreenRect area)
        => (Math.Clamp((rect.X - area.X) / Math.Max(1, area.Width - rect.Width), 0, 1),
            Math.Clamp((rect.Y - area.Y) / Math.Max(1, area.Height - rect.Height), 0, 1));

    /// <summary>Left when the badge centre is in the left third of the area, Right in the right third, else Center.</summary>
    public static HorizontalAnchor AnchorFor(ScreenRect rect, ScreenRect area)
    {
        var centre = rect.X + rect.Width / 2;
        if (centre < area.X + area.Width / 3) return HorizontalAnchor.Left;
        if (centre > area.X + area.Width * 2 / 3) return HorizontalAnchor.Right;
        return HorizontalAnchor.Center;
    }
}
