namespace CytaNia.App.Services;

/// <summary>Pure Win32 message classification kept free of WPF hwnd-source APIs.</summary>
public static class SystemLifecycleMessage
{
    /// <summary>
    /// Win32 WM_POWERBROADCAST and WM_WTSSESSION_CHANGE message ids.
    /// </summary>
    public const int PowerBroadcast = 0x0218;
    public const int SessionChange = 0x02B1;

    public static SystemLifecycleEvent Classify(int message, nint eventCode) => (message, (long)eventCode) switch
    {
        (PowerBroadcast, 4) => SystemLifecycleEvent.Interrupt,        // PBT_APMSUSPEND
        (PowerBroadcast, 7 or 18) => SystemLifecycleEvent.Resume,     // automatic / user resume
        (SessionChange, 6 or 7) => SystemLifecycleEvent.Interrupt,
        (SessionChange, 8) => SystemLifecycleEvent.Resume,
        _ => SystemLifecycleEvent.None,
    };
}
