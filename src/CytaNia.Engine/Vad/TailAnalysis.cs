namespace CytaNia.Engine.Vad;

/// <summary>Voice activity at the end of an analysed window.</summary>
public sealed record TailAnalysis(bool SpeechActive, double SilenceMsAtEnd, double VoicedMs);
