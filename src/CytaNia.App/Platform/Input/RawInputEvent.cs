namespace CytaNia.Platform.Input;

/// <summary>
/// One physical key or mouse-button press or release, named in TriggerCode's vocabulary
/// (for example "KeyQ", "ControlRight", "XButton2"). The time is the hook's millisecond tick.
/// </summary>
public readonly record struct RawInputEvent(string Code, bool IsDown, bool IsMouse, long TimestampMs);
