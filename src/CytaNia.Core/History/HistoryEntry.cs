namespace CytaNia.Core.History;

/// <summary>
/// Local transcription history entry.
/// </summary>
public sealed record HistoryEntry(
    string Id,
    DateTimeOffset Timestamp,
    string AppName,
    string Text,
    int WordCount,
    long DurationMs,
    bool Pinned);
