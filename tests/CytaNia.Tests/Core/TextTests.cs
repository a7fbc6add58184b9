/*
 * Exercises the text layer through its public results. DictationComposer turns each recognised
 * utterance into text to insert, a count of characters to erase, and scratch and stop flags, and
 * it carries spacing, capitals and an undo history from one Compose call to the next on the same
 * instance. HallucinationFilter judges a transcript from its text, its voiced seconds and a
 * no-speech probability. PersonalDictionary rewrites whole phrases and builds a comma-separated
 * list of written forms. ComposerTests that reuse one composer depend on the order of their
 * Compose calls, because each expected string assumes the state left by the call before.
 */
using CytaNia.Core.Dictionary;
using CytaNia.Core.Text;

namespace CytaNia.Tests.Core;

public class ComposerTests
{
    /// <summary>
    /// Compares only the inserted text; tests that also check erase counts or flags call Compose
    /// directly.
    /// </summary>
    private static string Insert(DictationComposer c, string utterance) => c.Compose(utterance).TextToInsert;

    [Fact]
    public void SpacingAndCapitalsCarryAcrossUtterances()
    {
        // One composer serves all four calls so its state carries over. The first utterance ends
        // in a full stop, so the next one gets a leading space and a capital.
        var c = new DictationComposer();
        Assert.Equal("we meet tomorrow.", Insert(c, "we meet tomorrow."));
        Assert.Equal(" At noon,", Insert(c, "at noon,"));
        // After a comma the next word stays lower case but still gets a leading space.
        Assert.Equal(" then lunch", Insert(c, "then lunch"));
        // A lone punctuation word becomes its symbol, attached with no space before it.
        Assert.Equal("!", Insert(c, "exclamation mark"));
    }

    [Fact]
    public void NewLineAndParagraphSwallowRecogniserPunctuationAndCapitalise()
    {
        var c = new DictationComposer();
        // "new line" takes the recogniser's comma before it and full stop after it with it, and
        // the word after the break is capitalised.
        Assert.Equal("Hello\nHow are you?", Insert(c, "Hello, new line. how are you?"));
        // "new paragraph" gives two line breaks and swallows its trailing full stop in the same
        // way.
        Assert.Equal("\n\nBye", Insert(c, "New paragraph. bye"));
        // "new sentence" inserts a full stop and a space and capitalises the next word.
        Assert.Equal(". Next", Insert(c, "new sentence next"));
    }

    [Fact]
    public void PunctuationWordsBecomeSymbolsButOrdinaryWordsStayMidClause()
    {
        var c = new DictationComposer();
        // Spoken "comma" and "period" become symbols when they stand as punctuation words.
        Assert.Equal("hello, world.", Insert(c, "hello comma world period"));
        // The utterance follows a full stop, so it opens with a space and a capital. "period of
        // time" keeps "period" as a word mid-clause, the recogniser's commas around "dash" are
        // absorbed, and the quote, parenthesis and ellipsis words become typographic symbols.
        Assert.Equal(" The period of time — “quoted” (aside)…", Insert(c, "the period of time, dash, open quote quoted close quote open parenthesis aside close parenthesis ellipsis"));
    }

    [Fact]
    public void ScratchThatDropsThisUtteranceOrUndoesTheLastInsertion()
    {
        var c = new DictationComposer();
        Assert.Equal("first part.", Insert(c, "first part."));
        // "scratch that" inside an utterance drops the words before it and keeps those after, and
        // the result is flagged Scratched.
        var inUtterance = c.Compose("wrong words scratch that right words");
        Assert.Equal(" Right words", inUtterance.TextToInsert);
        Assert.True(inUtterance.Scratched);

        // An utterance that is only "scratch that" undoes the previous insertion: it erases
        // exactly that many characters, leading space included, and inserts nothing.
        var undo = c.Compose("Scratch that.");
        Assert.Equal((" Right words".Length, ""), (undo.CharsToErase, undo.TextToInsert));
        // Each repeat walks back one more insertion; once the history is empty the erase count is
        // zero.
        Assert.Equal("first part.".Length, c.Compose("scratch that").CharsToErase);
        Assert.Equal(0, c.Compose("scratch that").CharsToErase);

        // Each scratch in one utterance undoes one earlier insertion.
        var both = Insert(c, "one.") + Insert(c, "two.");
        // The erase count equals the combined length of both insertions, ". two." spacing
        // included.
        Assert.Equal(both.Length, c.Compose("scratch that scratch that").CharsToErase);
    }

    [Fact]
    public void StopListeningDeliversTheTextBeforeIt()
    {
        // The command sets StopRequested, and the text before it is still delivered without the
        // comma and full stop around the command.
        var result = new DictationComposer().Compose("Thanks, stop listening.");
        Assert.True(result.StopRequested);
        Assert.Equal("Thanks", result.TextToInsert);
    }

    [Fact]
    public void FillersAndCommandsFollowTheirOptions()
    {
        // Fillers and the commas after them are removed by default.
        Assert.Equal("I think we should", Insert(new DictationComposer(), "um, I think uh we should"));
        // With both options off, the fillers and the "new line" command pass through as plain
        // words, and only the outer spaces are trimmed.
        Assert.Equal("So um new line", Insert(new DictationComposer(new ComposeOptions(CommandsEnabled: false, RemoveFillers: false)), " So um new line "));
        // An utterance made only of fillers inserts nothing.
        Assert.Equal("", Insert(new DictationComposer(), "uh, hmm."));
    }

    [Fact]
    public void SpokenUrlsAndEmailAddressesAreJoined()
    {
        var c = new DictationComposer();
        // "dot" between words joins them into a host name, and the half-spoken "www example.org"
        // is joined as well.
        Assert.Equal("visit mail.example.com or www.example.org", Insert(c, "visit mail dot example dot com or www example.org"));
        // "at" between a name and a domain forms a lower-cased address; the leading space comes
        // from the previous insertion ending in a word.
        Assert.Equal(" write to jane@example.com", Insert(c, "write to Jane at Example.com"));
    }
}

public class HallucinationFilterTests
{
    /// <summary>
    /// Each row gives text, voiced seconds and no-speech probability. Music symbols and blank text
    /// are dropped even with 5 s of voice, while a stock sign-off is dropped at 0.5 s but kept at 3
    /// s. "You." and an ordinary sentence are kept even with a high no-speech probability.
    /// </summary>
    [Theory]
    [InlineData("[Music]", 0.2, 0.9f, true)]
    [InlineData("♪ ♪", 5.0, 0.0f, true)]
    [InlineData("  ", 5.0, 0.0f, true)]
    [InlineData("Thank you for watching!", 0.5, 0.0f, true)]
    [InlineData("Thank you for watching!", 3.0, 0.0f, false)]
    [InlineData("Subtitles by the Amara.org community.", 0.8, 0.0f, true)]
    [InlineData("Copyright © BBC", 0.8, 0.0f, true)]
    [InlineData("Don’t forget to subscribe.", 0.8, 0.0f, true)]
    [InlineData("(Applause)", 0.5, 0.5f, true)]
    [InlineData("You.", 0.5, 0.1f, false)]
    [InlineData("You.", 1.0, 0.9f, false)]
    [InlineData("Send the report today.", 0.2, 0.9f, false)]
    public void DropsSilenceInventionsOnly(string text, double voicedSeconds, float noSpeech, bool dropped)
        => Assert.Equal(dropped, HallucinationFilter.IsLikelyHallucination(text, voicedSeconds, noSpeech));
}

public class PersonalDictionaryTests
{
    /// <summary>
    /// The entries overlap: "new york" and "new york city" test longest-first matching, and two
    /// spellings map to one written form. "Kubernetes" has no replacement, so its term is its
    /// written form.
    /// </summary>
    private static readonly List<DictionaryEntry> Entries =
    [
        new() { Term = "cyta nia", Replacement = "CytaNia" },
        new() { Term = "Kubernetes" },
        new() { Term = "new york", Replacement = "NYC" },
        new() { Term = "new york city", Replacement = "New York City" },
        new() { Term = "cytania", Replacement = "CytaNia" },
    ];

    [Fact]
    public void ReplacesWholePhrasesLongestFirstIgnoringCase()
    {
        var dictionary = new PersonalDictionary(Entries);
        // "new York City" matches the longer term despite its casing, while "Cyta Nian" stays
        // because only whole words match.
        Assert.Equal("New York City, NYC and CytaNia, not Cyta Nian",
            dictionary.ApplyReplacements("new York City, New York and Cyta Nia, not Cyta Nian"));
        // A null entry list gives a dictionary that returns text unchanged.
        Assert.Equal("plain text", new PersonalDictionary(null).ApplyReplacements("plain text"));
    }

    [Fact]
    public void PromptBiasListsDistinctWrittenFormsWithoutCuttingATerm()
    {
        var dictionary = new PersonalDictionary(Entries);
        // Each written form appears once, in first-entry order, even though CytaNia comes from two
        // terms.
        Assert.Equal("CytaNia, Kubernetes, NYC, New York City", dictionary.BuildPromptBias(500));
        // "CytaNia, Kubernetes" is 19 characters, and adding ", NYC" would make 24, over the limit
        // of 23, so the list stops before NYC instead of cutting a term.
        Assert.Equal("CytaNia, Kubernetes", dictionary.BuildPromptBias(23));
        Assert.Equal("", new PersonalDictionary([]).BuildPromptBias(500));
    }
}
