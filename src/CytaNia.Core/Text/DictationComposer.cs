using System.Collections.Generic;
using System.Text;

namespace CytaNia.Core.Text;

/// <summary>
/// Composes a stream of cleaned dictation utterances into final document text.
/// Stateful across a dictation session: it remembers the character emitted last so
/// spacing, line breaks and sentence capitalisation stay right across separate
/// utterances ("… tomorrow." + "at noon." → "… tomorrow. At noon.").
/// </summary>
public sealed class DictationComposer
{
    private readonly ComposeOptions _options;

    // ----- Context carried across utterances within a session. -----
    private char _lastChar;                  // last character actually emitted; '\0' = start / after scratch
    private bool _hasContext;                // anything emitted at all this session?
    private bool _nextIsSentenceStart;        // force-capitalise the next word ("new sentence" / after terminal)

    // ----- "scratch that" support: length of the most recent insertions, bounded. -----
    private readonly List<int> _insertionLengths = new();
    private const int MaxScratchChars = 4000;

    public DictationComposer(ComposeOptions? options = null)
    {
        _options = options ?? new ComposeOptions(true, true);
    }

    /// <summary>Compose one recognised utterance. Updates session context.</summary>
    public ComposeResult Compose(string rawUtterance)
    {
        var segments = VoiceCommands.Parse(rawUtterance, _options.CommandsEnabled);

        var sb = new StringBuilder();
        var scratchChars = 0;
        var stop = false;
        var didScratch = false;

        // Work on local copies so a mid-utterance "scratch that" can roll back to the state this
        // utterance started from.
        var lastChar = _lastChar;
        var hasContext = _hasContext;
        var sentenceStart = _nextIsSentenceStart;

        foreach (var segment in segments)
        {
            switch (segment)
            {
                case CommandRun cmd:
                    switch (cmd.Kind)
                    {
                        case CommandKind.StopListening:
                            stop = true;
                            break;

                        case CommandKind.ScratchThat:
                            if (sb.Length > 0)
                            {
                                sb.Clear();                     // drop dictation from this utterance...
                                didScratch = true;              // ...and the UI clears the trailing hypothesis...
                                lastChar = _lastChar;           // ...but never reaches back into the document.
                                hasContext = _hasContext;
                                sentenceStart = _nextIsSentenceStart;
                            }
                            else if (_insertionLengths.Count > 0)
                            {
                                // Nothing dictated this utterance: undo the last dictation insertion.
                                var last = _insertionLengths[^1];
                                // Undo is capped at MaxScratchChars, so an insertion longer than
                                // 4000 characters is only partly removed. A second scratch in the
                                // same utterance undoes the insertion before it too.
                                scratchChars += System.Math.Min(last, MaxScratchChars);
                                _insertionLengths.RemoveAt(_insertionLengths.Count - 1);
                                didScratch = true;
                                // After undoing into the document the preceding character is
                                // unknown, so spacing and capitalisation start fresh.
                                lastChar = '\0';
                                hasContext = false;
                                sentenceStart = false;
                            }
                            break;

                        case CommandKind.NewLine:
                            sb.Append('\n');
                            lastChar = '\n';
                            hasContext = true;
                            sentenceStart = true;
                            break;

                        case CommandKind.NewParagraph:
                            sb.Append('\n').Append('\n');
                            lastChar = '\n';
                            hasContext = true;
                            sentenceStart = true;
                            break;

                        case CommandKind.NewSentence:
                            // End the current sentence (if it does not already end with terminal punctuation)
                            // and make the next word a sentence start.
                            if (hasContext && lastChar != '\0' && lastChar != '\n' && !IsTerminal(lastChar))
                            {
                                sb.Append('.');
                                lastChar = '.';
                            }
                            sentenceStart = true;
                            break;

                        case CommandKind.Punctuation:
                            if (cmd.Literal is { } lit)
                                AppendPunctuation(sb, lit, ref lastChar, ref hasContext, ref sentenceStart);
                            break;
                    }
                    break;

                case TextRun text:
                    AppendText(sb, text.Text, ref lastChar, ref hasContext, ref sentenceStart);
                    break;
            }
        }

        var inserted = sb.ToString();
        if (inserted.Length > 0)
        {
            // Only non-empty insertions are recorded, so a later "scratch that" skips utterances
            // that were all commands or fillers.
            _insertionLengths.Add(inserted.Length);
            // Keep only what scratch can plausibly need.
            if (_insertionLengths.Count > 50) _insertionLengths.RemoveAt(0);
        }

        // Context is committed only here, after every segment is processed, so a scratch can still
        // restore the values from before this utterance.
        _lastChar = lastChar;
        _hasContext = hasContext;
        _nextIsSentenceStart = sentenceStart;

        return new ComposeResult(inserted, scratchChars, stop, didScratch);
    }

    /// <summary>Forget session context (new recording session, new document, …).</summary>
    public void ResetContext()
    {
        _hasContext = false;
        _lastChar = '\0';
        _nextIsSentenceStart = false;
        _insertionLengths.Clear();
    }

    // ---------------------------------------------------------------- text

    private void AppendText(StringBuilder sb, string raw, ref char lastChar, ref bool hasContext, ref bool sentenceStart)
    {
        var text = raw;

        if (_options.RemoveFillers)
            text = FillerRemover.Apply(text);

        if (text.Length == 0) return;

        text = SpokenFormatting.Apply(text);
        // Capitalise only when something precedes; at the very start of a session sentenceStart is
        // false, so the recogniser's casing is kept.
        text = CasingRepairer.Repair(text, sentenceStart: hasContext && sentenceStart);

        if (NeedsSpaceBefore(text, lastChar, hasContext))
            sb.Append(' ');

        sb.Append(text);
        // Fallback keeps the previous character when the text is all whitespace.
        lastChar = LastMeaningfulChar(text, lastChar);
        hasContext = true;
        // Reset on every text run, so a flag set by "new line" or "new sentence" lasts only until
        // the next word.
        sentenceStart = IsTerminal(lastChar);
    }

    private static void AppendPunctuation(StringBuilder sb, string literal, ref char lastChar, ref bool hasContext, ref bool sentenceStart)
    {
        // Openers: a space before them if there is prior text; then glue the rest to them.
        var isOpener = literal[0] is '(' or '[' or '‘' or '“';

        // Checked before the opener branch so the em dash gets spaces on both sides instead of
        // being glued to what follows.
        if (literal == "—")
        {
            // Em dash: surrounded by spaces (newspaper style), e.g. "hello — world".
            if (hasContext && lastChar != '\0' && lastChar != '\n')
                sb.Append(' ');
            sb.Append('—');
            lastChar = '—';
            hasContext = true;
            // sentenceStart unchanged — an em dash is an internal pause, not a sentence end.
            return;
        }

        if (isOpener)
        {
            if (hasContext && lastChar != '\0' && lastChar != '\n')
            {
                // Open quotes/brackets get a space before; never double up after an existing opener.
                if (lastChar != '(' && lastChar != '[' && lastChar != '‘' && lastChar != '“')
                    sb.Append(' ');
            }
            sb.Append(literal);
            // The last character of the literal drives the next spacing decision, e.g. "“"
            // suppresses the space before the next word.
            lastChar = literal[literal.Length - 1];
            hasContext = true;
            // sentenceStart unchanged.
            return;
        }

        // Closing/terminal punctuation attaches directly to the previous token: no space before.
        sb.Append(literal);
        lastChar = literal[literal.Length - 1];
        hasContext = true;
        if (IsTerminal(lastChar))
            sentenceStart = true;
    }

    /// <summary>
    /// Whether inserted text should get a space before its first character.
    /// - No space at the very start of the document/selection, or after a line break.
    /// - No space when the new text opens with punctuation ("," "." "!" "?" ";" ":" ")" "]" "%" quotes/apostrophes).
    /// - No space when the previous character is an opening quote/bracket.
    /// </summary>
    private static bool NeedsSpaceBefore(string text, char lastChar, bool hasContext)
    {
        // text is never empty here because AppendText returns before calling this with empty text.
        if (!hasContext || lastChar == '\0' || lastChar == '\n') return false;
        if (lastChar is '(' or '[' or '‘' or '“') return false;

        var c = text[0];
        if (c is ',' or '.' or '!' or '?' or ';' or ':' or ')' or ']' or '%' or '’' or '”') return false;

        return true;
    }

    private static char LastMeaningfulChar(string text, char fallback)
    {
        // The rendered text can carry a trailing space from internal splicing; find the
        // last character that is not whitespace so terminal/opener tracking stays sane.
        for (var i = text.Length - 1; i >= 0; i--)
        {
            if (!char.IsWhiteSpace(text[i])) return text[i];
        }
        return fallback;
    }

    private static bool IsTerminal(char c) => c is '.' or '!' or '?' or '…';
}
