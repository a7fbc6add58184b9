/*
 * Runs whole dictation sessions through DictationEngine with test doubles passed as constructor
 * delegates: Decode stands in for the recogniser, Analyze for tail analysis, and VoicedMs for
 * voiced-duration measurement. The constructor starts a session without a microphone. Each test
 * pushes audio through Feed, waits on the queues filled by the engine's events, then stops the
 * session. Two volatile flags let a test make later decodes block on _release or throw. Dispose
 * sets _release before disposing the engine, so a blocked decode returns at once.
 */
using System.Collections.Concurrent;
using CytaNia.Engine;
using CytaNia.Engine.Audio;
using CytaNia.Engine.Stt;
using CytaNia.Engine.Vad;

namespace CytaNia.Tests.Engine;

/// <summary>
/// Sessions driven through the engine's decode seam: a fake decoder that yields one sentence per
/// second of audio, a fake VAD that treats samples of 0.3 as voice and 0 as silence, and
/// <c>FeedTestSamples</c> instead of a microphone.
/// </summary>
public sealed class DictationEngineTests : IDisposable
{
    /// <summary>
    /// Feed and the fakes convert seconds to samples with this, so one second is 16000 samples.
    /// </summary>
    private const int Rate = 16000;
    /// <summary>
    /// Upper bound for WaitFor and for a blocked decode's wait on _release.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Filled by engine events that may fire on other threads, hence concurrent queues.
    /// </summary>
    private readonly ConcurrentQueue<string> _previews = new();
    private readonly ConcurrentQueue<CommittedUtterance> _commits = new();
    private readonly ConcurrentQueue<string> _faults = new();
    private readonly ManualResetEventSlim _release = new();
    /// <summary>
    /// Set by a test and read inside Decode, which the engine may call on another thread; volatile
    /// keeps the new value visible there.
    /// </summary>
    private volatile bool _blockDecodes;
    private volatile bool _failDecodes;
    private readonly DictationEngine _engine;

    public DictationEngineTests()
    {
        // CheckpointSeconds of 5 is what makes the first commit in the session test fall due at 5
        // s.
        var config = new EngineConfig("model.bin", "vad.bin", CheckpointSeconds: 5, PreviewCadenceMs: 0);
        _engine = new DictationEngine(config, new MicrophoneCapture(), Decode, Analyze, (samples, _) => VoicedMs(samples));
        _engine.PreviewUpdated += _previews.Enqueue;
        _engine.UtteranceCommitted += _commits.Enqueue;
        _engine.EngineFault += _faults.Enqueue;
        // Without a microphone, audio arrives only through FeedTestSamples.
        _engine.StartSession(attachMicrophone: false);
    }

    public void Dispose()
    {
        _release.Set();
        _engine.Dispose();
    }

    [Fact]
    public async Task Session_ShowsPreview_CommitsAtCheckpoint_AndCommitsFinalAtEndpoint()
    {
        var levels = new ConcurrentQueue<float>();
        // Subscribed only in this test; any positive level after voiced samples is enough.
        _engine.LevelChanged += levels.Enqueue;
        Feed(voicedSeconds: 1);
        WaitFor(() => !_previews.IsEmpty);
        Assert.Contains(levels, level => level > 0);

        // 6 s in all: the checkpoint (due at 5 s) cuts at the last sentence end at least 0.7 s
        // before the end of its audio, here 5 s.
        Feed(voicedSeconds: 5);
        WaitFor(() => _commits.Count == 1);
        // The fake decoder emits one sentence per whole second, so the 5 s before the cut give
        // Word0 to Word4.
        var checkpoint = _commits.Single();
        Assert.Equal("Word0. Word1. Word2. Word3. Word4.", checkpoint.RawText);
        Assert.Equal(TimeSpan.FromSeconds(5), checkpoint.AudioDuration);

        // 1 s of silence endpoints the rest: it restarts 250 ms before the cut and ends 180 ms into
        // the silence, but counts only the audio after the cut.
        Feed(silentSeconds: 1);
        WaitFor(() => _commits.Count == 2);
        var final = _commits.Last();
        // The redecoded span runs from 4.75 s to 6.18 s, which is 1.43 s. The fake rounds that
        // down to one whole second, giving one sentence numbered from Word0 again, while the
        // duration counts only 5 s to 6.18 s.
        Assert.Equal("Word0.", final.RawText);
        Assert.Equal(TimeSpan.FromSeconds(1.18), final.AudioDuration);

        var stop = await _engine.StopSessionAsync();
        // Completed, with no timeout, no recoverable text and no fault.
        Assert.Equal(new StopResult(true, false, null, null), stop);
    }

    [Fact]
    public async Task Stop_FlushesTheVoicedTailAsAFinal()
    {
        // Two seconds of voice with no silence after them never endpoint, so only the stop commits
        // them.
        Feed(voicedSeconds: 2);
        WaitFor(() => !_previews.IsEmpty);

        var stop = await _engine.StopSessionAsync();

        Assert.True(stop.Completed);
        var tail = Assert.Single(_commits);
        Assert.Equal("Word0. Word1.", tail.RawText);
        Assert.Equal(TimeSpan.FromSeconds(2), tail.AudioDuration);
        // A second stop returns AlreadyStopped instead of stopping again.
        Assert.Equal(StopResult.AlreadyStopped, await _engine.StopSessionAsync());
    }

    [Fact]
    public async Task Stop_WhoseDecodeOutlivesTheWatchdog_ReturnsThePreview_AndRefusesANewSession()
    {
        Feed(voicedSeconds: 2);
        WaitFor(() => !_previews.IsEmpty);
        // Set after the first preview so that the decode the stop triggers blocks past the 300 ms
        // watchdog.
        _blockDecodes = true;

        var stop = await _engine.StopSessionAsync(TimeSpan.FromMilliseconds(300));

        Assert.False(stop.Completed);
        Assert.True(stop.TimedOut);
        // The recoverable text is the latest preview, and the same fault text was raised through
        // EngineFault.
        Assert.Equal(_previews.Last(), stop.RecoverableText);
        Assert.NotNull(stop.Fault);
        Assert.Contains(stop.Fault, _faults);
        // Released only after the checks. The engine still refuses a new session, and no commit
        // has been recorded.
        _release.Set();
        Assert.Throws<InvalidOperationException>(() => _engine.StartSession(attachMicrophone: false));
        Assert.Empty(_commits);
    }

    [Fact]
    public async Task Stop_WhenTheFinalDecodeFailsTwice_ReportsAFaultWithThePreviewAsRecovery()
    {
        Feed(voicedSeconds: 2);
        WaitFor(() => !_previews.IsEmpty);
        // Every later decode throws. The asserted message shows that the final decode was tried
        // once more before the engine gave up.
        _failDecodes = true;

        var stop = await _engine.StopSessionAsync();

        Assert.False(stop.Completed);
        Assert.False(stop.TimedOut);
        Assert.Equal(_previews.Last(), stop.RecoverableText);
        Assert.StartsWith("Recognition could not finish after one retry: decoder broke", stop.Fault);
        Assert.Empty(_commits);
    }

    private void Feed(double voicedSeconds = 0, double silentSeconds = 0)
    {
        // Voiced samples come first, then silence; for example, 1 voiced and 1 silent second give
        // 32000 samples, the first 16000 set to 0.3.
        var samples = new float[(int)((voicedSeconds + silentSeconds) * Rate)];
        Array.Fill(samples, 0.3f, 0, (int)(voicedSeconds * Rate));
        _engine.FeedTestSamples(samples);
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls until the condition holds or 20 s pass, then fails with a message instead of
        // hanging.
        Assert.True(SpinWait.SpinUntil(condition, Wait), "The engine did not reach the expected state in time.");
    }

    private DecodeResult Decode(float[] samples)
    {
        if (_blockDecodes)
        {
            _release.Wait(Wait);
        }
        if (_failDecodes)
        {
            throw new InvalidOperationException("decoder broke");
        }
        // One segment per whole second of input, so 2.5 s of samples gives two segments and the
        // fraction gives none.
        var segments = Enumerable.Range(0, samples.Length / Rate)
            .Select(second => new DecodedSegment(TimeSpan.FromSeconds(second), TimeSpan.FromSeconds(second + 1), $" Word{second}."))
            .ToArray();
        // The text is the segment texts joined and trimmed; the last two arguments are fixed for
        // every result.
        return new DecodeResult(string.Concat(segments.Select(s => s.Text)).Trim(), segments, 0.1f, TimeSpan.FromMilliseconds(5));
    }

    private static TailAnalysis Analyze(float[] window, int sampleRate)
    {
        // FindLastIndex returns the last non-zero index, or -1 for an all-zero window, where
        // trailing then equals the window length. For example, a 4000-sample window whose last
        // 3200 samples are zero gives 3200, which is 200 ms.
        var trailing = window.Length - 1 - Array.FindLastIndex(window, sample => sample != 0);
        var silenceMs = trailing * 1000.0 / sampleRate;
        // The first value is true only when the window holds some voice and ends in less than 200
        // ms of silence.
        return new TailAnalysis(trailing < window.Length && silenceMs < 200, silenceMs, VoicedMs(window));
    }

    /// <summary>
    /// 16000 non-zero samples give 1000 ms.
    /// </summary>
    private static double VoicedMs(float[] samples) => samples.Count(sample => sample != 0) * 1000.0 / Rate;
}
