/*
 * Overrides a fixed set of palette resource keys in the application's top-level resource
 * dictionary with Windows system-colour brushes while High Contrast is on, and removes those keys
 * again when it is off. The constructor subscribes to SystemParameters.StaticPropertyChanged and
 * applies the current state once. Later High Contrast switches re-run Apply until Dispose detaches
 * the same handler. AnimationsEnabled is a separate static query that reads the system settings
 * directly.
 */
using System.Windows;
using WpfBrush = System.Windows.Media.Brush;

namespace CytaNia.App.Services;

/// <summary>
/// Treats Windows High Contrast as an accessibility contract and keeps this
/// process-wide state synchronized while CytaNia runs.
/// </summary>
public sealed class AppThemeService : IDisposable
{
    /// <summary>
    /// Must name every key Apply writes, because RemoveOverrides removes only these; a key set in
    /// Apply but missing here would keep its high-contrast value after High Contrast is turned off.
    /// </summary>
    private static readonly string[] OverrideKeys =
    [
        "WindowBg", "Surface", "SurfaceElevated", "SurfaceAlt", "SurfacePressed",
        "Hairline", "StrongBorderBrush", "HeadingBrush", "BodyBrush", "SecondaryBrush",
        "MutedBrush", "InteractiveBrush", "InteractiveHoverBrush", "InteractivePressedBrush",
        "InteractiveSoftBrush", "AccentBrush", "AccentHoverBrush", "AccentSoftBrush",
        "TealSoftBrush", "FocusBrush", "FocusOuterBrush", "CardShadow", "SoftShadow", "PillShadow"
    ];

    /// <summary>
    /// Stored so Dispose can unsubscribe the exact delegate instance; a static event keeps its
    /// subscribers reachable for as long as they stay attached.
    /// </summary>
    private readonly System.ComponentModel.PropertyChangedEventHandler _handler;

    public AppThemeService()
    {
        _handler = (_, args) =>
        {
            // StaticPropertyChanged reports changes to many system parameters, so only a
            // HighContrast change triggers a reapply.
            if (args.PropertyName == nameof(SystemParameters.HighContrast))
                Apply();
        };
        SystemParameters.StaticPropertyChanged += _handler;
        // The event reports only changes, so the state already in effect at construction must be
        // applied here.
        Apply();
    }

    /// <summary>
    /// Always false in High Contrast, whatever the client-area animation setting; otherwise it
    /// follows that setting.
    /// </summary>
    public static bool AnimationsEnabled => !SystemParameters.HighContrast && SystemParameters.ClientAreaAnimation;

    public void Apply()
    {
        if (!SystemParameters.HighContrast)
        {
            // Removing a key that is not present does nothing, so this branch can run on every
            // non-contrast notification.
            RemoveOverrides();
            return;
        }

        // Every palette token follows Windows' current user-chosen system colors.
        // This also covers a switch while the app is already running.
        var res = System.Windows.Application.Current.Resources;
        res["WindowBg"] = SystemColors.WindowBrush;
        res["Surface"] = SystemColors.WindowBrush;
        res["SurfaceElevated"] = SystemColors.WindowBrush;
        res["SurfaceAlt"] = SystemColors.ControlBrush;
        res["SurfacePressed"] = SystemColors.ControlBrush;
        res["Hairline"] = SystemColors.WindowTextBrush;
        res["StrongBorderBrush"] = SystemColors.WindowTextBrush;
        res["HeadingBrush"] = SystemColors.WindowTextBrush;
        res["BodyBrush"] = SystemColors.WindowTextBrush;
        res["SecondaryBrush"] = SystemColors.WindowTextBrush;
        res["MutedBrush"] = SystemColors.GrayTextBrush;
        res["InteractiveBrush"] = SystemColors.HotTrackBrush;
        res["InteractiveHoverBrush"] = SystemColors.HighlightBrush;
        res["InteractivePressedBrush"] = SystemColors.HighlightBrush;
        res["InteractiveSoftBrush"] = SystemColors.ControlBrush;
        res["AccentBrush"] = SystemColors.HighlightBrush;
        res["AccentHoverBrush"] = SystemColors.HotTrackBrush;
        res["AccentSoftBrush"] = SystemColors.ControlBrush;
        res["TealSoftBrush"] = SystemColors.ControlBrush;
        res["FocusBrush"] = SystemColors.HighlightBrush;
        res["FocusOuterBrush"] = SystemColors.WindowBrush;
        // Decorative shadows are dropped in high contrast.
        res["CardShadow"] = null;
        res["SoftShadow"] = null;
        res["PillShadow"] = null;
    }

    private static void RemoveOverrides()
    {
        foreach (var key in OverrideKeys)
            System.Windows.Application.Current.Resources.Remove(key);
    }

    public void Dispose() => SystemParameters.StaticPropertyChanged -= _handler;
}
