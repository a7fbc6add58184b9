/*
 * Tests engine pieces built directly, without a session: the checkpoint planner that picks where
 * to cut committed audio, the decode job queue's order and replacement rules, removal of repeated
 * words at a forced overlap, parsing of a stored backend preference, and a growable ring of float
 * samples. Each expected value can be traced by hand from the arguments given.
 */
using CytaNia.Engine.Audio;
using CytaNia.Engine.Stt;

namespace CytaNia.Tests.Engine;

public sealed class EnginePartsTests
{
    /// <summary>
    /// Takes seconds and keeps the text, leading space included, exactly as given.
    /// </summary>
    private static DecodedSegment Segment(double start, double end, string text) =>
        new(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), text);

    /// <summary>
    /// Only kind and generation vary, because the queue tests check order alone.
    /// </summary>
    private static DecodeJob Job(DecodeJobKind kind, long generation) =>
        new(kind, [], generation, 0, 1, 0, ForcedOverlap: false);

    [Fact]
    public void CheckpointPlanner_PrefersARecentSentenceEnd_AndKeepsClearOfTheEdge()
    {
        var segments = new[]
        {
            Segment(0, 2.5, " We met at noon."),
            Segment(2.5, 4.5, " Then we"),
            Segment(4.5, 5.5, " talked about"),
            Segment(5.5, 9.8, " the plan."),
        };

        // 10 s snapshot: the last end (9.8 s) is inside the 0.7 s guard, and 2.5 s is before the
        // 4 s minimum, so the cut falls at the latest viable end, 5.5 s, with all text before it.
        var decision = CheckpointPlanner.Select(segments, TimeSpan.FromSeconds(10));
        // The decision holds the cut, the number of segments before it (three), and their joined,
        // trimmed text.
        Assert.Equal(new CheckpointDecision(TimeSpan.FromSeconds(5.5), 3, "We met at noon. Then we talked about"), decision);

        // A sentence end within 4 s of the latest viable end wins over it.
        segments[1] = Segment(2.5, 4.5, " Then we left.");
        // The sentence end at 4.5 s is 1 s before the latest viable end of 5.5 s, well within 4 s,
        // so it wins.
        Assert.Equal(TimeSpan.FromSeconds(4.5), CheckpointPlanner.Select(segments, TimeSpan.FromSeconds(10))!.Cut);

        // Snapshots too short for a 4 s commit plus the guard never cut.
        Assert.Null(CheckpointPlanner.Select(segments, TimeSpan.FromSeconds(4.6)));
    }

    [Fact]
    public void DecodeJobQueue_RunsFinalsInOrder_ThenTheCheckpoint_ThenOnlyTheNewestPreview()
    {
        var queue = new DecodeJobQueue();
        queue.Enqueue(Job(DecodeJobKind.Preview, 1));
        queue.Enqueue(Job(DecodeJobKind.Final, 2));
        queue.Enqueue(Job(DecodeJobKind.Checkpoint, 3));
        queue.Enqueue(Job(DecodeJobKind.Preview, 4));
        queue.Enqueue(Job(DecodeJobKind.Final, 5));

        // Five jobs but four queued: preview 4 replaced preview 1.
        Assert.Equal(4, queue.Count);
        var order = new List<long>();
        while (queue.TryDequeue(out var job))
        {
            order.Add(job!.Generation);
        }
        // Finals come out in arrival order, then the checkpoint, then the surviving preview.
        Assert.Equal([2, 5, 3, 4], order);

        queue.Enqueue(Job(DecodeJobKind.Checkpoint, 6));
        queue.Enqueue(Job(DecodeJobKind.Final, 7));
        queue.Enqueue(Job(DecodeJobKind.Preview, 8));
        // Drops the checkpoint and the preview but keeps the final.
        queue.DropNonFinal();
        Assert.True(queue.TryDequeue(out var kept));
        Assert.Equal(7, kept!.Generation);
        Assert.Equal(0, queue.Count);

        queue.Enqueue(Job(DecodeJobKind.Final, 9));
        // Clear removes finals as well.
        queue.Clear();
        Assert.False(queue.TryDequeue(out _));
    }

    /// <summary>
    /// A forced overlap drops the words at the start of next that repeat the end of previous,
    /// ignoring case and punctuation; "At the cafe" repeats "at the cafe." Without the flag only
    /// whitespace is trimmed, with nothing repeated the text stays whole, and a fully repeated
    /// "thank you" leaves an empty string.
    /// </summary>
    [Theory]
    [InlineData("We met at the cafe.", "At the cafe we talked.", true, "we talked.")]
    [InlineData("Send it to Anna.", " Anna said yes. ", false, "Anna said yes.")]
    [InlineData("Send it to Anna.", "Then we left.", true, "Then we left.")]
    [InlineData("Thank you.", "thank you", true, "")]
    public void SeamDeduplicator_DropsOnlyTheRepeatedWordsOfAForcedOverlap(
        string previous, string next, bool forcedOverlap, string expected)
    {
        Assert.Equal(expected, SeamDeduplicator.RemoveForcedOverlap(previous, next, forcedOverlap));
    }

    /// <summary>
    /// "Auto" leaves the runtime unset with GPU on, and "Cpu" turns GPU off. A colon suffix sets
    /// the device index, with the runtime name taken from before the colon.
    /// </summary>
    [Theory]
    [InlineData("Auto", null, true, null)]
    [InlineData("Cpu", "Cpu", false, null)]
    [InlineData("Vulkan", "Vulkan", true, null)]
    [InlineData("Vulkan:1", "Vulkan", true, 1)]
    public void EngineBackendPreference_DecidesRuntimeGpuAndDeviceTogether(
        string? stored, string? runtime, bool useGpu, int? device)
    {
        Assert.Equal(new EngineBackendPreference(runtime, useGpu, device), EngineBackendPreference.Parse(stored));
    }

    [Fact]
    public void FloatRing_GrowsToItsMaximum_ThenOverwritesTheOldest_AndClipsReads()
    {
        // Starts at capacity 4 with a maximum of 12; ten samples grow it to 12 instead of
        // overwriting.
        var ring = new FloatRing(4, 12);
        ring.Write(Enumerable.Range(0, 10).Select(i => (float)i).ToArray());

        Assert.Equal(12, ring.Capacity);
        Assert.Equal(Enumerable.Range(0, 10).Select(i => (float)i), ring.Read(0, 10));

        // Sixteen samples in 12 slots overwrite 0 to 3, so the oldest position still held is 4.
        ring.Write(Enumerable.Range(10, 6).Select(i => (float)i).ToArray());
        Assert.Equal(16, ring.TotalWritten);
        Assert.Equal(4, ring.OldestAvailable);
        // Reads use absolute write positions with an exclusive end and are clipped to what is
        // held: 0 to 7 yields 4, 5 and 6, and 14 to 99 yields 14 and 15.
        Assert.Equal([4f, 5f, 6f], ring.Read(0, 7));
        Assert.Equal([14f, 15f], ring.Read(14, 99));
        Assert.Empty(ring.Read(9, 9));

        ring.Clear();
        // Clear resets the write count too, so positions restart from zero.
        Assert.Equal(0, ring.TotalWritten);
        Assert.Empty(ring.Read(0, 4));
    }
}
