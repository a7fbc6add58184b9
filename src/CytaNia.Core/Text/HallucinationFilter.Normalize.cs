using System.Text.RegularExpressions;

namespace CytaNia.Core.Text;

public static partial class HallucinationFilter
{
    private static readonly char[] EdgeChars = [' ', '.', '[', ']', '(', ')', '*', '"', '\'', '“', '”', '♪'];

    [GeneratedRegex(@"[,!?;:…]")]
    private static partial Regex DroppedPunctuation();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();

    /// <summary>
    /// The comparison form of the stock phrases: lower case, straight apostrophes, no surrounding
    /// brackets, quotes, asterisks or music notes, no , ! ? ; : … and no edge periods (internal
    /// "." and "©" stay), single spaces. Symbol-only text becomes "".
    /// </summary>
    private static string Normalize(string text)
    {
        var s = text.ToLowerInvariant().Replace('’', '\'').Replace('‘', '\'');
        s = DroppedPunctuation().Replace(s, " ");
        s = WhitespaceRun().Replace(s, " ").Trim(EdgeChars);
        return WhitespaceRun().Replace(s, " ");
    }
}
