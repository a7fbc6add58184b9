using System.Text.RegularExpressions;

namespace CytaNia.Core.Text;

/// <summary>
/// Strips hesitation sounds ("um", "uh", "erm", "hmm"…) from dictated text.
/// Only standalone occurrences bounded by whitespace or punctuation are removed,
/// so words that merely contain those letters ("umbrella") stay intact.
/// We deliberately do NOT strip "like", "you know", "so", "right" — those are
/// valid words too often.
/// </summary>
public static partial class FillerRemover
{
    /// <summary>
    /// The lookbehind and lookahead require a boundary, so "umbrella" or "hummus" never match; an
    /// optional trailing comma or period is removed with the filler, e.g. "um, yes" becomes " yes".
    /// </summary>
    [GeneratedRegex(@"(?<=^|[\s(“""])(?:um+|uh+|uhm+|erm+|hmm+|mm+)[,.]?(?=[\s)”"".,!?]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex Filler();

    [GeneratedRegex(@"[ ]{2,}")]
    private static partial Regex DoubledSpace();

    [GeneratedRegex(@"[ ]+([,.!?;:])")]
    private static partial Regex SpaceBeforePunct();

    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var result = Filler().Replace(text, string.Empty);
        result = DoubledSpace().Replace(result, " ");
        // Runs after the filler is removed, so "word um." becomes "word." without a stray space.
        result = SpaceBeforePunct().Replace(result, "$1");
        result = result.Trim();

        // An input made only of fillers comes back empty, so AppendText emits nothing for it.
        return result.Length == 0 ? string.Empty : result;
    }
}
