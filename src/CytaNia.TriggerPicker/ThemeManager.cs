/*
 * Swaps the application's theme resource dictionary while it runs. Apply maps an AppTheme to a
 * pack URI in this assembly's Themes folder, removes the first merged dictionary whose source
 * contains "/Themes/", adds the new one and records the choice in Current. ApplyAuto picks
 * HighContrast while the system setting is on and listens for system property changes so the theme
 * follows later toggles.
 */
using System;
using System.Linq;
using System.Windows;

namespace CytaNia.TriggerPicker;

public static class ThemeManager
{
    private const string Base =
        "pack://application:,,,/CytaNia.TriggerPicker;component/Themes/";

    private static readonly Uri Light = new(Base + "Light.xaml");
    private static readonly Uri Dark  = new(Base + "Dark.xaml");
    private static readonly Uri High  = new(Base + "HighContrast.xaml");

    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static void Apply(AppTheme theme)
    {
        // Any value other than Dark or HighContrast, Light included, falls back to the Light
        // dictionary.
        var src = theme switch
        {
            AppTheme.Dark         => Dark,
            AppTheme.HighContrast => High,
            _                     => Light
        };

        var merged = Application.Current.Resources.MergedDictionaries;

        // Replace any existing theme dictionary.
        var existing = merged.FirstOrDefault(d =>
            d.Source != null &&
            d.Source.OriginalString.Contains("/Themes/"));
        // Removing the old theme first means its keys cannot linger alongside the new one.
        if (existing is not null) merged.Remove(existing);

        merged.Add(new ResourceDictionary { Source = src });
        Current = theme;
    }

    /// <summary>
    /// Respect Windows' High Contrast setting automatically.
    /// </summary>
    public static void ApplyAuto(AppTheme preferredWhenNotHighContrast = AppTheme.Light)
    {
        if (SystemParameters.HighContrast)
            Apply(AppTheme.HighContrast);
        else
            Apply(preferredWhenNotHighContrast);

        // React to a user flipping High Contrast while the app is open.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
            {
                // The setting is read again here, so turning high contrast off returns to the
                // preferred theme captured when ApplyAuto was called.
                Apply(SystemParameters.HighContrast
                      ? AppTheme.HighContrast
                      : preferredWhenNotHighContrast);
            }
        };
    }
}
