namespace CytaNia.TriggerPicker
{
    /// <summary>
    /// The selectable color themes; System follows the Windows setting.
    /// </summary>
    public enum AppTheme { Light, Dark, HighContrast, System }
}
