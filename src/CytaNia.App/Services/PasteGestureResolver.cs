/*
 * Chooses a paste key gesture for a focus target. Every non-terminal target gets Ctrl+V. Terminals
 * are matched case-insensitively, first by exact process name and then by window-class substring,
 * in a fixed order where the first match wins.
 */
using CytaNia.Platform.Text;

namespace CytaNia.App.Services;

/// <summary>
/// Normal applications and the Windows console hosts paste with Ctrl+V.
/// Some terminals use Ctrl+Shift+V or Shift+Insert instead. Unknown terminals
/// fail closed to Shift+Insert.
/// </summary>
public static class PasteGestureResolver
{
    public static PasteGesture Resolve(FocusTarget target)
    {
        if (target.Class != TargetClass.Terminal) return PasteGesture.CtrlV;

        var processName = target.ProcessName;
        // The specific terminals are checked before the console rule, so their gestures win even
        // if their window class happened to contain a console marker.
        if (processName.Equals("mintty", StringComparison.OrdinalIgnoreCase))
            return PasteGesture.ShiftInsert;
        if (processName.Equals("alacritty", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("wezterm-gui", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("hyper", StringComparison.OrdinalIgnoreCase))
        {
            return PasteGesture.CtrlShiftV;
        }

        // Window classes are matched as substrings, while process names must match exactly.
        if (target.WindowClass.Contains("ConsoleWindow", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("cmd", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("conhost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("powershell", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("pwsh", StringComparison.OrdinalIgnoreCase))
        {
            return PasteGesture.CtrlV;
        }

        // Windows Terminal is recognized by either of two process names or a CASCADIA window
        // class.
        if (processName.Equals("windowsterminal", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("wt", StringComparison.OrdinalIgnoreCase) ||
            target.WindowClass.Contains("CASCADIA", StringComparison.OrdinalIgnoreCase))
        {
            return PasteGesture.CtrlV;
        }

        // Fail closed for unknown terminal profiles.
        return PasteGesture.ShiftInsert;
    }
}
