using System.Text.RegularExpressions;

namespace CytaNia.Core.Dictionary;

/// <summary>
/// A word or phrase the user taught CytaNia. <see cref="Term"/> is what is said (and biases
/// recognition); <see cref="Replacement"/>, when set, is what is typed instead.
/// </summary>
public sealed class DictionaryEntry
{
    public string Term { get; set; } = string.Empty;
    public string? Replacement { get; set; }
}

/// <summary>
/// The user's own vocabulary: biases Whisper towards it and rewrites recognised forms.
/// </summary>
public sealed class PersonalDictionary
{
    private readonly List<DictionaryEntry> _entries;
    private readonly Dictionary<string, string> _replacements = new(StringComparer.OrdinalIgnoreCase);
    private readonly Regex? _spokenForms;

    public PersonalDictionary(List<DictionaryEntry>? entries)
    {
        _entries = entries?.Where(e => !string.IsNullOrWhiteSpace(e.Term)).ToList() ?? new List<DictionaryEntry>();
        foreach (var entry in _entries.Where(e => e.Replacement is not null))
            _replacements.TryAdd(entry.Term.Trim(), entry.Replacement!);
        // One pass with the longest spoken form first, so "New York City" wins over "New York" and
        // replaced text is never matched again.
        if (_replacements.Count > 0)
            _spokenForms = new Regex(@"(?<!\w)(?:" + string.Join('|', _replacements.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?!\w)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Whisper initial prompt: the distinct written forms joined with ", ", in list order, stopping
    /// before <paramref name="maxChars"/> would be exceeded. A term is never cut.
    /// </summary>
    public string BuildPromptBias(int maxChars)
    {
        var result = new System.Text.StringBuilder();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _entries)
        {
            var written = (entry.Replacement ?? entry.Term).Trim();
            if (written.Length == 0 || !seen.Add(written)) continue;
            var added = (result.Length > 0 ? 2 : 0) + written.Length;
            if (result.Length + added > maxChars) break;
            if (result.Length > 0) result.Append(", ");
            result.Append(written);
        }
        return result.ToString();
    }

    /// <summary>Replaces whole-word, case-insensitive occurrences of each spoken form.</summary>
    public string ApplyReplacements(string text)
    {
        if (string.IsNullOrEmpty(text) || _spokenForms is null) return text;
        return _spokenForms.Replace(text, m => _replacements.TryGetValue(m.Value, out var written) ? written : m.Value);
    }
}
