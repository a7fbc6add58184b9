using System;
using System.Collections.Generic;

namespace CytaNia.Core.Text;

/// <summary>
/// Drops segments Whisper invents over silence. Two classes:
///  • hard stock phrases — near-certain hallucinations, dropped whenever the
///    voiced audio was short enough to plausibly be silence;
///  • soft stock phrases (single common words) — may be real speech, dropped
///    only for very short / likely-silent utterances.
/// Comparison is done on a normalised form of the text.
/// </summary>
public static partial class HallucinationFilter
{
    /// <summary>
    /// Ordinal comparison, so entries must be written exactly in the form Normalize produces.
    /// </summary>
    private static readonly HashSet<string> HardStock = new(StringComparer.Ordinal)
    {
        "thanks for watching",
        "thank you for watching",
        "thank you so much for watching",
        "subtitles by the amara.org community",
        "subtitles by the amara org community",
        "please subscribe",
        "don't forget to subscribe",
        "like and subscribe",
        "see you next time",
        "see you in the next video",
        "thanks for listening",
        "share this video with your friends",
        "subtitles created by the community",
        "www.mooji.org",
        "copyright © bbc",
    };

    private static readonly HashSet<string> SoftStock = new(StringComparer.Ordinal)
    {
        "you",
        "so",
        "bye",
        "goodbye",
        "yeah",
        "the end",
        "thank you",
        "thank you very much",
        "okay",
        "oh",
        "hmm",
        "mm",
        "uh",
        "um",
        "silence",
        "music",
        "applause",
        "laughter",
    };

    /// <summary>
    /// True if this segment should be discarded.
    /// </summary>
    /// <param name="text">Recognised text.</param>
    /// <param name="voicedSeconds">Length of the audio segment in seconds.</param>
    /// <param name="noSpeechProb">Whisper's no-speech probability for the segment (0..1).</param>
    public static bool IsLikelyHallucination(string text, double voicedSeconds, float noSpeechProb)
    {
        // Empty or whitespace-only text is always discarded, whatever the audio length.
        if (string.IsNullOrWhiteSpace(text)) return true;

        var normalized = Normalize(text);
        // Text that normalises to nothing is treated as empty and discarded.
        if (normalized.Length == 0) return true;

        // Hard stock: only trust them when the voiced audio was short enough to be silence.
        if (HardStock.Contains(normalized))
            return voicedSeconds < 1.0;

        // Soft stock: drop only when the segment is tiny OR Whisper itself thought it
        // was probably silence. A lone "you" spoken for a real second still stands.
        if (SoftStock.Contains(normalized))
            return voicedSeconds < 0.3 || (voicedSeconds < 0.6 && noSpeechProb > 0.4f);

        return false;
    }
}
