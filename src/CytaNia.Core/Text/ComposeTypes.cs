namespace CytaNia.Core.Text;

/// <summary>Options a <see cref="DictationComposer"/> keeps for its whole life.</summary>
public sealed record ComposeOptions(bool CommandsEnabled, bool RemoveFillers);

/// <summary>
/// What one composed utterance does to the document: erase <see cref="CharsToErase"/> characters
/// first, then insert <see cref="TextToInsert"/>.
/// </summary>
public sealed record ComposeResult(string TextToInsert, int CharsToErase, bool StopRequested, bool Scratched);
