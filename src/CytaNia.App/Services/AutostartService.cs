using Microsoft.Win32;

namespace CytaNia.App.Services;

/// <summary>
/// Launch-at-login is opt-in. The per-user Run key means no admin rights and
/// nothing runs at login unless the user asked for it.
/// </summary>
public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CytaNia";

    public static void Set(bool enabled)
    {
        try
        {
            // A missing Run key is treated as nothing to do rather than created.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;
            if (enabled)
            {
                // --tray: come up quietly in the notification area rather than
                // surprising the user with a window at login.
                var exe = Environment.ProcessPath;
                // Without a known executable path there is nothing valid to register, so the
                // setting silently stays as it was.
                if (exe is null) return;
                // The path is quoted so a path containing spaces is not split into arguments.
                key.SetValue(ValueName, $"\"{exe}\" --tray");
            }
            else
            {
                // Disabling when no entry exists is not an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; callers get no signal and should re-read
            // IsEnabled.
            FileLog.Warn($"autostart set failed: {ex.Message}");
        }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a value of another registry type reads as
            // off.
            return key?.GetValue(ValueName) is string;
        }
        catch (Exception) { return false; }
    }
}
