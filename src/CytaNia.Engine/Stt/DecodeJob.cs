namespace CytaNia.Engine.Stt;

/// <summary>
/// Audio queued for recognition. <see cref="StartIndex"/> is the ring index of the first sample,
/// <see cref="EndIndex"/> one past the last; audio before <see cref="UniqueAudioStartIndex"/> was
/// already committed, which <see cref="ForcedOverlap"/> flags.
/// </summary>
public sealed record DecodeJob(
    DecodeJobKind Kind,
    float[] Samples,
    long Generation,
    long StartIndex,
    long EndIndex,
    long UniqueAudioStartIndex,
    bool ForcedOverlap);

/// <summary>Recognised text, its timed segments, the highest no-speech probability and the decode time.</summary>
public sealed record DecodeResult(string Text, IReadOnlyList<DecodedSegment> Segments, float MaxNoSpeech, TimeSpan DecodeTime);

/// <summary>One segment; times are relative to the first decoded sample.</summary>
public sealed record DecodedSegment(TimeSpan Start, TimeSpan End, string Text);

/// <summary>Where a checkpoint cuts, how many segments it commits and their text.</summary>
public sealed record CheckpointDecision(TimeSpan Cut, int SegmentCount, string Text);
