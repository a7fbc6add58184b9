using System.Windows;

namespace CytaNia.TriggerPicker
{
    /// <summary>
    /// Three selectable color themes.
    /// </summary>
    public enum AppTheme { Light, Dark, HighContrast, System }
}
