using System.Diagnostics;
using Whisper.net;

namespace CytaNia.Engine.Stt;

/// <summary>
/// One Whisper processor for the engine's decodes. It keeps no context between calls, because
/// previews and checkpoints decode overlapping audio. The factory stays with its owner.
/// </summary>
public sealed class UtteranceDecoder : IDisposable
{
    private readonly object _gate = new();
    private readonly List<DecodedSegment> _segments = new();
    private readonly WhisperProcessor _processor;
    private float _maxNoSpeech;

    /// <summary>Builds the processor now, so a missing or bad model fails here and not at the first decode.</summary>
    public UtteranceDecoder(WhisperFactory factory, string language, string? prompt, int threads)
    {
        var builder = factory.CreateBuilder()
            .WithLanguage(string.IsNullOrWhiteSpace(language) ? "auto" : language)
            .WithThreads(threads)
            .WithNoContext()
            .WithSegmentEventHandler(OnSegment);
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            builder = builder.WithPrompt(prompt);
        }
        _processor = builder.Build();
    }

    public DecodeResult Decode(float[] samples)
    {
        // The native processor runs one call at a time.
        lock (_gate)
        {
            _segments.Clear();
            _maxNoSpeech = 0;
            var stopwatch = Stopwatch.StartNew();
            _processor.Process(samples);
            stopwatch.Stop();
            var text = string.Concat(_segments.Select(segment => segment.Text)).Trim();
            return new DecodeResult(text, _segments.ToArray(), _maxNoSpeech, stopwatch.Elapsed);
        }
    }

    private void OnSegment(SegmentData segment)
    {
        // Whisper's leading space stays in each segment's text; joining relies on it.
        _segments.Add(new DecodedSegment(segment.Start, segment.End, segment.Text));
        _maxNoSpeech = Math.Max(_maxNoSpeech, segment.NoSpeechProbability);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _processor.Dispose();
        }
    }
}
