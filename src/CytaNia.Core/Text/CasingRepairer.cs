namespace CytaNia.Core.Text;

/// <summary>
/// Capitalises the first letter of text that starts a sentence ("at noon." → "At noon."), looking
/// past leading spaces, quotes and brackets. Otherwise the recogniser's casing is kept.
/// </summary>
public static class CasingRepairer
{
    public static string Repair(string text, bool sentenceStart)
    {
        if (!sentenceStart) return text;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c) || c is '"' or '\'' or '“' or '‘' or '(' or '[') continue;
            if (!char.IsLetter(c) || char.IsUpper(c)) return text;
            return string.Concat(text.AsSpan(0, i), char.ToUpperInvariant(c).ToString(), text.AsSpan(i + 1));
        }
        return text;
    }
}
