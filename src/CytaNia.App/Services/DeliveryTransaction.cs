/*
 * Records describing a pending text delivery and the window meant to receive it, with no behavior
 * beyond derived display properties. FocusTarget treats a nonzero window handle as usable and
 * turns process names into readable app names.
 */
using CytaNia.Platform.DeliveryDetection;

namespace CytaNia.App.Services;

public sealed record PendingDeliveryItem(
    string Id,
    DateTimeOffset CreatedAt,
    string AppName,
    string Text,
    bool PasteWasDispatched = false);

public sealed record FocusTarget(
    IntPtr Hwnd,
    string ProcessName,
    string WindowClass,
    string Title,
    TargetClass Class,
    uint ProcessId = 0,
    IntPtr FocusedControl = default,
    long ProcessStartTimeUtcTicks = 0,
    uint WindowThreadId = 0)
{
    /// <summary>
    /// Only the handle is checked, so a target with empty names still counts as usable.
    /// </summary>
    public bool IsUsable => Hwnd != IntPtr.Zero;

    /// <summary>
    /// Matching is case-insensitive. The empty-name arm must precede the fallback, which indexes
    /// the first character. Unlisted names only get their first letter capitalized, e.g. "slack"
    /// becomes "Slack".
    /// </summary>
    public string FriendlyAppName => ProcessName.ToLowerInvariant() switch
    {
        "windowsterminal" => "Windows Terminal",
        "code" => "Visual Studio Code",
        "notepad" => "Notepad",
        "outlook" or "olk" => "Outlook",
        "chrome" => "Google Chrome",
        "msedge" => "Microsoft Edge",
        "firefox" => "Firefox",
        "winword" => "Microsoft Word",
        "" => "Unknown app",
        _ => char.ToUpperInvariant(ProcessName[0]) + ProcessName[1..]
    };
}
