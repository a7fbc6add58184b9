/*
 * Picks a commit point in a decoded transcript snapshot. It takes the last segment end that is far
 * enough from both edges, or a sentence end close behind it, and returns null when none qualifies.
 */
namespace CytaNia.Engine.Stt;

public static class CheckpointPlanner
{
    private static readonly TimeSpan DefaultEdgeGuard=TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan DefaultMinimumCommit=TimeSpan.FromSeconds(4);
    private static readonly TimeSpan SentencePreferenceWindow=TimeSpan.FromSeconds(4);

    public static CheckpointDecision? Select(
        IReadOnlyList<DecodedSegment> segments,
        TimeSpan snapshotDuration,
        TimeSpan? edgeGuard=null,
        TimeSpan? minimumCommit=null)
    {
        if(segments.Count==0 || snapshotDuration<=TimeSpan.Zero)return null;
        var guard=edgeGuard ?? DefaultEdgeGuard;
        var minimum=minimumCommit ?? DefaultMinimumCommit;
        // With a 10 s snapshot and the 700 ms guard, cuts must end by 9.3 s. A 4.5 s snapshot
        // leaves 3.8 s, which is under the 4 s minimum, so the result is null.
        var latestAllowed=snapshotDuration-guard;
        if(latestAllowed<minimum)return null;

        var viable=segments.Select((segment,index)=>new{segment,index})
            .Where(item=>!string.IsNullOrWhiteSpace(item.segment.Text)
                         && item.segment.End>=minimum
                         && item.segment.End<=latestAllowed
                         && item.segment.End>item.segment.Start)
            .OrderBy(item=>item.segment.End).ToArray();
        if(viable.Length==0)return null;

        var latest=viable[^1];
        var preferred=viable.Where(item=>EndsSentence(item.segment.Text)).LastOrDefault();
        // If the latest candidate ends at 9 s, a sentence end at 6 s wins because it is 3 s back,
        // and one at 4.5 s loses because it is 4.5 s back.
        var selected=preferred is not null && latest.segment.End-preferred.segment.End<=SentencePreferenceWindow
            ? preferred : latest;
        // Commits the prefix of the original list through the chosen index, which includes earlier
        // segments that the filter skipped.
        var committedCount=selected.index+1;
        var committedText=string.Concat(segments.Take(committedCount).Select(s=>s.Text)).Trim();
        return committedText.Length==0 ? null : new(selected.segment.End,committedCount,committedText);
    }

    /// <summary>
    /// Closing quotes and brackets are peeled off first, so text that ends in a period followed by
    /// a quote still counts.
    /// </summary>
    private static bool EndsSentence(string text)
    {
        var value=text.AsSpan().TrimEnd();
        while(value.Length>0 && value[^1] is '"' or '\'' or ')' or ']' or '}' or '’' or '”')
            value=value[..^1].TrimEnd();
        return value.Length>0 && value[^1] is '.' or '!' or '?' or '…';
    }
}
