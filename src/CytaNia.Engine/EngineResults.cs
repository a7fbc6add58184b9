namespace CytaNia.Engine;

/// <summary>
/// Outcome of stopping a session. <see cref="RecoverableText"/> carries the last stable preview when
/// the final decode timed out or failed; <see cref="Fault"/> says why.
/// </summary>
public sealed record StopResult(bool Completed, bool TimedOut, string? RecoverableText, string? Fault)
{
    /// <summary>No session was active: a harmless no-op.</summary>
    public static StopResult AlreadyStopped { get; } = new(true, false, null, null);
}

/// <summary>Text committed for one stretch of speech, with its audio length and decode time.</summary>
public sealed record CommittedUtterance(string RawText, TimeSpan AudioDuration, TimeSpan DecodeTime);

/// <summary>
/// Speed of the loaded runtime. <see cref="SpeedFactor"/> is seconds of audio per second of decoding.
/// </summary>
public sealed record BenchmarkResult(
    string Backend,
    string? DeviceName,
    double SpeedFactor,
    TimeSpan DecodeTime,
    bool Success,
    string? Error);
