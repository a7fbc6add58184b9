using System.Text.RegularExpressions;

namespace CytaNia.Core.Text;

public enum CommandKind
{
    StopListening,
    ScratchThat,
    NewLine,
    NewParagraph,
    NewSentence,
    Punctuation
}

/// <summary>One piece of a parsed utterance: dictated text or a spoken command.</summary>
public abstract record VoiceSegment;

public sealed record TextRun(string Text) : VoiceSegment;

/// <summary>A spoken command; <see cref="Literal"/> is the character a punctuation command types.</summary>
public sealed record CommandRun(CommandKind Kind, string? Literal) : VoiceSegment;

/// <summary>
/// Splits a recognised utterance into text runs and spoken commands ("new line", "comma",
/// "scratch that" …). Punctuation the recogniser put next to a command is dropped with it, and
/// every text run is trimmed; spacing is the composer's job.
/// </summary>
public static partial class VoiceCommands
{
    private static readonly Dictionary<string, (CommandKind Kind, string? Literal)> Phrases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["stop listening"] = (CommandKind.StopListening, null),
        ["stop dictation"] = (CommandKind.StopListening, null),
        ["scratch that"] = (CommandKind.ScratchThat, null),
        ["new line"] = (CommandKind.NewLine, null),
        ["new paragraph"] = (CommandKind.NewParagraph, null),
        ["new sentence"] = (CommandKind.NewSentence, null),
        ["period"] = (CommandKind.Punctuation, "."),
        ["full stop"] = (CommandKind.Punctuation, "."),
        ["comma"] = (CommandKind.Punctuation, ","),
        ["question mark"] = (CommandKind.Punctuation, "?"),
        ["exclamation mark"] = (CommandKind.Punctuation, "!"),
        ["exclamation point"] = (CommandKind.Punctuation, "!"),
        ["colon"] = (CommandKind.Punctuation, ":"),
        ["semicolon"] = (CommandKind.Punctuation, ";"),
        ["dash"] = (CommandKind.Punctuation, "—"),
        ["open parenthesis"] = (CommandKind.Punctuation, "("),
        ["close parenthesis"] = (CommandKind.Punctuation, ")"),
        ["open bracket"] = (CommandKind.Punctuation, "["),
        ["close bracket"] = (CommandKind.Punctuation, "]"),
        ["open quote"] = (CommandKind.Punctuation, "“"),
        ["close quote"] = (CommandKind.Punctuation, "”"),
        ["ellipsis"] = (CommandKind.Punctuation, "…"),
    };

    /// <summary>Everyday words that are commands only alone or at an utterance or clause edge.</summary>
    private static readonly HashSet<string> OrdinaryWords = new(StringComparer.OrdinalIgnoreCase) { "period", "colon", "dash", "full stop" };

    [GeneratedRegex(@"(?<pre>[,.;:]*)\s*\b(?<cmd>stop\s+listening|stop\s+dictation|scratch\s+that|new\s+line|new\s+paragraph|new\s+sentence|full\s+stop|period|comma|question\s+mark|exclamation\s+(?:mark|point)|colon|semicolon|dash|open\s+parenthesis|close\s+parenthesis|open\s+bracket|close\s+bracket|open\s+quote|close\s+quote|ellipsis)\b(?<post>[,.;:!?]*)", RegexOptions.IgnoreCase)]
    private static partial Regex Command();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    public static IReadOnlyList<VoiceSegment> Parse(string rawUtterance, bool commandsEnabled)
    {
        if (string.IsNullOrWhiteSpace(rawUtterance)) return [];
        if (!commandsEnabled) return [new TextRun(rawUtterance.Trim())];

        var segments = new List<VoiceSegment>();
        var textStart = 0;
        foreach (Match m in Command().Matches(rawUtterance))
        {
            var phrase = Whitespace().Replace(m.Groups["cmd"].Value, " ");
            var before = rawUtterance[textStart..m.Index];
            var atEdge = m.Groups["pre"].Length > 0 || m.Groups["post"].Length > 0
                         || before.Trim().Length == 0 && segments.Count == 0
                         || rawUtterance[(m.Index + m.Length)..].Trim().Length == 0;
            if (OrdinaryWords.Contains(phrase) && !atEdge) continue;

            AddText(segments, before);
            var (kind, literal) = Phrases[phrase];
            segments.Add(new CommandRun(kind, literal));
            textStart = m.Index + m.Length;
        }
        AddText(segments, rawUtterance[textStart..]);
        return segments;
    }

    private static void AddText(List<VoiceSegment> segments, string text)
    {
        text = text.Trim();
        if (text.Length > 0) segments.Add(new TextRun(text));
    }
}
