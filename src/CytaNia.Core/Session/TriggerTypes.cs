namespace CytaNia.Core.Session;

public enum TriggerAction
{
    None,
    StartListening,
    StopListening,
    Start = StartListening,
    Stop = StopListening
}

/// <summary>
/// A trigger code split into its modifiers (in canonical order) and at most one base key.
/// </summary>
public sealed record ParsedTriggerCode(string Canonical, IReadOnlyList<string> Modifiers, string? BaseCode)
{
    /// <summary>Modifiers first, then the base key.</summary>
    public IReadOnlyList<string> Parts => BaseCode is null ? Modifiers : [.. Modifiers, BaseCode];
}

/// <summary>
/// How safe a trigger code is to bind. <see cref="Mouse"/> is a direct mouse-button choice, which
/// needs no further confirmation.
/// </summary>
public enum TriggerSafety
{
    Safe,
    Mouse,
    RequiresConfirmation,
    Forbidden,
    ConfirmationRequired = RequiresConfirmation,
    Reserved = Forbidden
}

public enum TriggerEdge
{
    None,
    Pressed,
    Released
}
