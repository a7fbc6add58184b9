/*
 * Captures the foreground window as a FocusTarget and later delivers text to it, checking before
 * each paste or erase that the window, process, thread, class and focused control still match what
 * was captured. FocusTracker.Capture records the process name, process start time and thread id,
 * and sorts the target into own app, terminal, single-line field or standard.
 * WindowsTextDeliveryPort compares those recorded values with the live window; a zero or empty
 * recorded value skips that one check. FileLog sends every line through one shared, lock-guarded
 * FileLogWriter that rolls the log over by size.
 */
using System.Diagnostics;
using System.IO;
using CytaNia.Platform;
using CytaNia.Platform.Text;

namespace CytaNia.App.Services;

/// <summary>Windows text-delivery adapter. It revalidates every live Win32 target before acting on it.</summary>
public sealed class WindowsTextDeliveryPort : ITextDeliveryPort
{
    /// <summary>
    /// The owner callback is called on every clipboard write, so the handle is read at write time;
    /// without one, a zero handle is passed.
    /// </summary>
    public WindowsTextDeliveryPort(Func<nint>? clipboardOwner = null)
        => _clipboardOwner = clipboardOwner ?? (() => nint.Zero);

    private readonly Func<nint> _clipboardOwner;

    public bool IsTargetValid(FocusTarget target)
    {
        if (!ForegroundWindow.IsValid(target.Hwnd))
            return false;
        var currentThreadId = NativeMethods.GetWindowThreadProcessId(target.Hwnd, out var currentProcessId);
        // A recorded id of zero means it was unknown at capture, so only nonzero ids must match
        // the live window.
        if (target.ProcessId != 0 && currentProcessId != target.ProcessId)
            return false;
        if (target.WindowThreadId != 0 && currentThreadId != target.WindowThreadId)
            return false;
        if (!string.IsNullOrEmpty(target.WindowClass)
            && !NativeMethods.GetWindowClass(target.Hwnd).Equals(target.WindowClass, StringComparison.OrdinalIgnoreCase))
            return false;
        // With no recorded start time, or no live process id, the earlier checks decide alone.
        if (target.ProcessStartTimeUtcTicks == 0 || currentProcessId == 0)
            return true;
        // Comparing start times catches a reused process id: a new process under the same id has
        // different ticks. Any lookup failure, such as an exited process, counts as invalid.
        try
        {
            using var process = Process.GetProcessById(unchecked((int)currentProcessId));
            return process.StartTime.ToUniversalTime().Ticks == target.ProcessStartTimeUtcTicks;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A zero process id is never reported as blocked.
    /// </summary>
    public bool IsBlockedByElevation(FocusTarget target)
        => target.ProcessId != 0 && ProcessElevation.IsTargetBlockedByUipi(target.ProcessId);

    public bool HasStableFocus(FocusTarget target)
    {
        if (!HasExactFocus(target))
            return false;
        // Focus must hold before and after a 35 ms pause on the calling thread, so a window that
        // takes focus only briefly is rejected.
        Thread.Sleep(35);
        return HasExactFocus(target);
    }

    public ClipboardWriteResult TrySetClipboardText(string text, bool excludeFromHistory = true)
    {
        var result = Win32ClipboardText.TrySetText(text, _clipboardOwner(), excludeFromHistory);
        // Only the failure kind, native error and attempt count are logged, never the text; a
        // success after retries is logged as recovered.
        if (!result.Succeeded)
        {
            FileLog.Warn($"delivery clipboard-write failure={result.Failure} "
                         + $"win32={result.NativeError} attempts={result.Attempts}");
        }
        else if (result.Attempts > 1)
        {
            FileLog.Info($"delivery clipboard-write recovered attempts={result.Attempts}");
        }
        return result;
    }

    public bool TryPaste(FocusTarget target)
    {
        // Target and focus are checked again right before keys are sent, because the window may
        // have changed since capture.
        if (!IsTargetValid(target) || !HasExactFocus(target))
            return false;
        var gesture = PasteGestureResolver.Resolve(target);
        var dispatched = KeyboardInput.TryPasteToForeground(target.Hwnd, gesture);
        FileLog.Info($"delivery paste process={SafeProcessName(target.ProcessName)} "
                     + $"targetClass={target.Class} gesture={gesture} dispatched={dispatched}");
        return dispatched;
    }

    /// <summary>
    /// Short-circuits so backspaces are sent only to a valid, exactly focused target; the result is
    /// what SendBackspaces returns.
    /// </summary>
    public bool TryErase(FocusTarget target, int characterCount)
        => IsTargetValid(target) && HasExactFocus(target)
           && KeyboardInput.SendBackspaces(target.Hwnd, characterCount);

    private static bool HasExactFocus(FocusTarget target)
    {
        if (!ForegroundWindow.IsValid(target.Hwnd) || ForegroundWindow.Current() != target.Hwnd)
            return false;
        // If no focused control was captured, matching the foreground window is enough.
        if (target.FocusedControl == nint.Zero)
            return true;
        var currentFocus = ForegroundWindow.FocusedControl(target.Hwnd);
        // A live focus of zero is also accepted, as it cannot contradict the captured control.
        return currentFocus == nint.Zero || currentFocus == target.FocusedControl;
    }

    private static string SafeProcessName(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return "unknown";
        // Keeps letters, digits, '-', '.' and '_' up to 80 characters, so "my app.exe" logs as
        // "myapp.exe"; an all-filtered name logs as empty.
        return new string(processName.Where(character =>
                char.IsLetterOrDigit(character) || character is '-' or '.' or '_').Take(80).ToArray());
    }
}

/// <summary>Tiny local diagnostics file (no transcript text is ever logged).</summary>
public static class FileLog
{
    /// <summary>
    /// One writer, whose path is computed once, serves every caller, so its lock orders all log
    /// lines.
    /// </summary>
    private static readonly FileLogWriter Writer = new(PathFor());

    private static string PathFor() => System.IO.Path.Combine(DataPaths.Logs, "app.log");
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// Only the exception type and message are written, not its stack trace.
    /// </summary>
    public static void Error(string message, System.Exception? ex = null)
        => Write("ERROR", ex == null ? message : $"{message} :: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        Writer.Write(level, message);
    }
}

internal sealed class FileLogWriter
{
    private const long MaximumActiveLogBytes = 2_000_000;
    private readonly string _path;
    private readonly object _gate = new();

    public FileLogWriter(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Write(string level, string message)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The size is checked before appending, so the active file can pass 2,000,000
                // bytes by one line; the move replaces any older ".1" file, keeping at most two.
                if (File.Exists(_path) && new FileInfo(_path).Length > MaximumActiveLogBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                File.AppendAllText(_path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* never crash over logging */ }
    }
}

/// <summary>Captures the current foreground target using Win32.</summary>
public static class FocusTracker
{
    /// <summary>
    /// Compared case-insensitively against the process name, which has no ".exe" suffix.
    /// </summary>
    private static readonly HashSet<string> TerminalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "windowsterminal", "wt", "cmd", "conhost", "powershell", "pwsh", "alacritty", "wezterm-gui", "hyper", "mintty"
    };

    public static FocusTarget Capture()
    {
        var foreground = ForegroundWindow.Capture();
        var hwnd = foreground.WindowHandle;
        // With no foreground window, an empty target with zero ids and Unknown class is returned.
        if (hwnd == nint.Zero)
            return new FocusTarget(nint.Zero, "", "", "", TargetClass.Unknown, 0, 0, 0, 0);

        var windowClass = NativeMethods.GetWindowClass(hwnd);
        var focusedClass = foreground.FocusedControl == nint.Zero
            ? string.Empty
            : NativeMethods.GetWindowClass(foreground.FocusedControl);
        var title = NativeMethods.GetWindowTitle(hwnd);
        var process = "";
        long startTicks = 0;
        // If the lookup fails, the name stays empty and the start ticks stay zero, so later
        // validation skips the start-time check.
        try
        {
            if (foreground.ProcessId != 0)
            {
                using var p = Process.GetProcessById(unchecked((int)foreground.ProcessId));
                process = p.ProcessName;
                startTicks = p.StartTime.ToUniversalTime().Ticks;
            }
        }
        catch (System.Exception) { }

        // Checks run in order: own process, then terminal by name or window class, then a focused
        // "Edit" control; so cmd with an Edit control still counts as Terminal.
        var targetClass = TargetClass.Standard;
        if (foreground.ProcessId == (uint)Environment.ProcessId) targetClass = TargetClass.OwnApp;
        else if (TerminalProcesses.Contains(process) || windowClass.Contains("CASCADIA", StringComparison.OrdinalIgnoreCase)
                                                     || windowClass.Contains("ConsoleWindow", StringComparison.OrdinalIgnoreCase))
            targetClass = TargetClass.Terminal;
        else if (focusedClass.Equals("Edit", StringComparison.OrdinalIgnoreCase)) targetClass = TargetClass.SingleLineField;
        var threadId = NativeMethods.GetWindowThreadProcessId(hwnd, out _);
        return new FocusTarget(hwnd, process, windowClass, title, targetClass, foreground.ProcessId,
            foreground.FocusedControl, startTicks, threadId);
    }
}
