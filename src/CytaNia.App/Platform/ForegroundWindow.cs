using System.Runtime.InteropServices;
using CytaNia.App;

namespace CytaNia.Platform;

/// <summary>The foreground window and the control that holds keyboard focus inside it.</summary>
public static class ForegroundWindow
{
    /// <summary>A handle that still names a live window.</summary>
    public static bool IsValid(nint hwnd) => hwnd != nint.Zero && IsWindow(hwnd);

    public static nint Current() => NativeMethods.GetForegroundWindow();

    /// <summary>
    /// The focused control of the thread that owns <paramref name="topLevel"/>; zero when it
    /// cannot be read.
    /// </summary>
    public static nint FocusedControl(nint topLevel)
    {
        var threadId = NativeMethods.GetWindowThreadProcessId(topLevel, out _);
        if (threadId == 0) return nint.Zero;
        var info = new GuiThreadInfo { cbSize = (uint)Marshal.SizeOf<GuiThreadInfo>() };
        return GetGUIThreadInfo(threadId, ref info) ? info.hwndFocus : nint.Zero;
    }

    /// <summary>The foreground window, its focused control and its process; all zero without one.</summary>
    public static ForegroundWindowSnapshot Capture()
    {
        var hwnd = Current();
        if (hwnd == nint.Zero) return default;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        return new ForegroundWindowSnapshot(hwnd, FocusedControl(hwnd), processId);
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public uint cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public int caretLeft, caretTop, caretRight, caretBottom;
    }
}

/// <summary>Raw foreground state at one moment; FocusTracker enriches it into a FocusTarget.</summary>
public readonly record struct ForegroundWindowSnapshot(nint WindowHandle, nint FocusedControl, uint ProcessId);
