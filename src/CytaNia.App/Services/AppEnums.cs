namespace CytaNia.App.Services;

/// <summary>What the pill, the home window and the tray show for the dictation session. Idle is the default.</summary>
public enum SessionVisualState
{
    Idle = 0,
    Starting,
    Listening,
    Writing,
    Done,
    Error,
}

/// <summary>Outcome of delivering one piece of dictated text.</summary>
public enum DeliveryStatus
{
    NoText,
    Inserted,
    InsertedVerified,
    PasteDispatched,
    BufferedOnClipboard,
    BlockedOnClipboard,
    Failed,
}

/// <summary>The short cues played around a session.</summary>
public enum AppSound
{
    StartListening,
    StopDone,
    GentleError,
}

/// <summary>System events that end (lock, logoff, suspend) or follow (unlock, resume) a session.</summary>
public enum SystemLifecycleEvent
{
    None,
    Interrupt,
    Resume,
}

/// <summary>What kind of window the dictated text goes to.</summary>
public enum TargetClass
{
    Unknown,
    Standard,
    OwnApp,
    Terminal,
    SingleLineField,
}

/// <summary>Outcome of inserting text into one of CytaNia's own text boxes.</summary>
public enum OwnAppInsertResult
{
    Inserted,
    NotRegistered,
    Busy,
    Unavailable,
}

/// <summary>Why a talk-button capture ended without a candidate.</summary>
public enum TriggerCaptureCancelReason
{
    /// <summary>Nothing was pressed within the capture window.</summary>
    Timeout,
    /// <summary>Escape was pressed or the capture was cancelled by the caller.</summary>
    Cancelled,
}

/// <summary>Outcome of an update check.</summary>
public enum UpdateCheckStatus
{
    /// <summary>Not a Velopack install (development and test runs).</summary>
    NotInstalled,
    UpToDate,
    /// <summary>An update was downloaded and applies at the next start.</summary>
    UpdateStaged,
    Failed,
}
