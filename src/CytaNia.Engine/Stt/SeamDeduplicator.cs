namespace CytaNia.Engine.Stt;

/// <summary>
/// Removes words a forced-overlap decode repeats from the end of the previous commit. A checkpoint
/// re-queues the rest of an utterance 250 ms before its cut, so the next decode may start with the
/// last word or two already committed.
/// </summary>
public static class SeamDeduplicator
{
    private const int MaxOverlapWords = 8;

    /// <summary>
    /// Example: "…a cup of tea." then "tea, please." gives "please.". Without a match the new text
    /// is returned whole; the result may be empty when everything was a repeat.
    /// </summary>
    public static string RemoveForcedOverlap(string previousCommittedText, string newText, bool forcedOverlap)
    {
        var text = newText.Trim();
        if (!forcedOverlap || string.IsNullOrWhiteSpace(previousCommittedText) || text.Length == 0)
        {
            return text;
        }

        var previous = previousCommittedText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var next = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var count = Math.Min(MaxOverlapWords, Math.Min(previous.Length, next.Length)); count > 0; count--)
        {
            var matches = true;
            for (var i = 0; i < count && matches; i++)
            {
                var previousWord = Normalize(previous[previous.Length - count + i]);
                matches = previousWord.Length > 0 && previousWord == Normalize(next[i]);
            }
            if (matches)
            {
                return string.Join(' ', next.Skip(count));
            }
        }
        return text;
    }

    private static string Normalize(string word) =>
        new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
