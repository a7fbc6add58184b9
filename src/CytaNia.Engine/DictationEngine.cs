/*
 * Turns live microphone audio into committed dictation text through two worker threads that share
 * state under one lock. Microphone callbacks append samples to a ring indexed by absolute sample
 * count and report a smoothed input level. The loop thread wakes about every 90 ms, runs voice
 * detection over the newest 1.6 s, and from that opens and closes utterances and queues final,
 * checkpoint and preview decode jobs tagged with an utterance generation. The decode thread takes
 * one job per wake-up, decodes it outside the lock, and re-checks the generation and session state
 * under the lock before raising text events. Warmup (or the internal constructor) must supply the
 * decode functions before StartSession, and StopSessionAsync flushes queued finals under a
 * watchdog whose expiry blocks further sessions.
 */
using System.Runtime.ExceptionServices;
using CytaNia.Core.Text;
using CytaNia.Engine.Audio;
using CytaNia.Engine.Stt;
using CytaNia.Engine.Vad;
using Whisper.net;

namespace CytaNia.Engine;

public sealed class DictationEngine : IDisposable
{
    /// <summary>
    /// Every index and duration below counts samples at this rate, so 0.25 s is 4000 samples and 1
    /// s is 16000.
    /// </summary>
    private const int SampleRate = 16000;
    /// <summary>
    /// Minimum gap before the next checkpoint after one is queued, fails or finds no cut: 2 s, or
    /// 32000 samples.
    /// </summary>
    private static readonly TimeSpan CheckpointRetry = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a checkpoint commit, the next decode window restarts 250 ms (4000 samples) before the
    /// cut, which makes the following job a forced-overlap job.
    /// </summary>
    private static readonly TimeSpan CheckpointOverlap = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DefaultStopWatchdog = TimeSpan.FromSeconds(15);
    /// <summary>
    /// These fields live for the whole engine; the reset block in StartSession clears the
    /// per-session state below them.
    /// </summary>
    private readonly EngineConfig _config;
    private readonly MicrophoneCapture _mic;
    private readonly FloatRing _ring;
    /// <summary>
    /// Cap on session length, already clamped to 30..3600 s by CreateSessionRing; reaching it makes
    /// the loop request a self-stop.
    /// </summary>
    private readonly double _maxSessionSeconds;
    /// <summary>
    /// Guards the job queue, the utterance indices, the busy flags and the stop bookkeeping shared
    /// by the loop thread, the decode thread and callers.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Wake-up permits for the decode thread; each enqueue and each stop or cancel releases one,
    /// and the worker dequeues at most one job per permit.
    /// </summary>
    private readonly SemaphoreSlim _decodeSignal = new(0);
    private readonly DecodeJobQueue _jobs = new();

    private WhisperFactory? _factory;
    private UtteranceDecoder? _decoder;
    private SpeechGate? _gate;
    // Decode seam. Production uses the real decoder and VAD; white-box tests replace these so the
    // bounded-stop path can be proven without model files or a microphone.
    private Func<float[], DecodeResult>? _decode;
    private Func<float[], int, TailAnalysis>? _analyzeWindow;
    private Func<float[], int, double>? _measureVoicedMs;
    /// <summary>
    /// The lambdas of these threads capture their own session's token, so a later session's source
    /// never stops them.
    /// </summary>
    private Thread? _loopThread, _decodeThread;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because OnSamples and the loop read it without taking _stateGate.
    /// </summary>
    private volatile bool _sessionActive;

    private bool _inUtterance;
    /// <summary>
    /// True while the decode thread runs a job outside the lock; a stop's flush cannot complete
    /// until it clears.
    /// </summary>
    private bool _decodeBusy;
    /// <summary>
    /// At most one checkpoint is outstanding, and previews are not scheduled while one is.
    /// </summary>
    private bool _checkpointBusy;
    /// <summary>
    /// Set once a stop's watchdog expires; from then on late decode results are dropped and
    /// StartSession refuses to run.
    /// </summary>
    private bool _decodeAbandoned;
    private long _generationCounter;
    /// <summary>
    /// Incremented at each utterance start; checkpoint and preview results whose job generation
    /// differs are discarded as stale.
    /// </summary>
    private long _activeGeneration;
    private long _sessionStartIdx;
    /// <summary>
    /// Absolute ring index where the current utterance's decode audio begins; a checkpoint commit
    /// moves it forward.
    /// </summary>
    private long _utteranceStartIdx;
    /// <summary>
    /// Ring index up to which text is already committed; a new checkpoint cut must lie past it.
    /// </summary>
    private long _lastCommittedCutIdx;
    /// <summary>
    /// Last total seen while not speaking, used as the anchor for the pre-roll at the next speech
    /// start.
    /// </summary>
    private long _lastQuietIdx;
    private long _suppressBeforeIdx;
    private long _nextCheckpointIdx;
    private long _lastPreviewTicks;
    private string _lastCommittedText = string.Empty;
    /// <summary>
    /// Latest accepted preview text, cleared on every commit; it is what a failed or timed-out stop
    /// returns as recovery text.
    /// </summary>
    private string _lastStablePreview = string.Empty;
    private string? _finalDecodeFault;
    /// <summary>
    /// Only the first fault of a session is kept (??=), with the preview current at that moment.
    /// </summary>
    private string? _finalDecodeRecoveryText;
    /// <summary>
    /// Completed when the session is inactive, the decoder is idle and the queue is empty; null
    /// while no stop is pending.
    /// </summary>
    private TaskCompletionSource<bool>? _flushDone;
    /// <summary>
    /// Shared by every StopSessionAsync call until the next StartSession clears it.
    /// </summary>
    private Task<StopResult>? _stopTask;
    /// <summary>
    /// 0 or 1, swapped atomically so SessionStopped fires once per session.
    /// </summary>
    private int _sessionStoppedRaised;

    private float _smoothedLevel;

    /// <summary>
    /// Raised on the thread that delivers microphone samples.
    /// </summary>
    public event Action<float>? LevelChanged;
    public event Action<string>? PreviewUpdated;
    public event Action<CommittedUtterance>? UtteranceCommitted;
    /// <summary>
    /// Raised from the loop thread only when an endpoint queues a final, not for the tail that a
    /// stop queues.
    /// </summary>
    public event Action? ThinkingStarted;
    public event Action<string>? EngineWarning;
    /// <summary>Session is unusable (mic lost). Host should surface and stop.</summary>
    public event Action<string>? EngineFault;
    public event Action? SessionStopped;

    public RuntimeReport? Runtime { get; private set; }
    public TimeSpan LastDecodeTime { get; private set; }

    /// <summary>
    /// The decode functions stay null here, so Warmup must run before StartSession.
    /// </summary>
    public DictationEngine(EngineConfig config)
    {
        _config = config;
        _mic = new MicrophoneCapture();
        (_ring, _maxSessionSeconds) = CreateSessionRing(config);
    }

    /// <summary>
    /// Receives the decode and voice-detection functions directly, so no Warmup is needed; the
    /// factory, decoder and gate stay null and Dispose skips them.
    /// </summary>
    internal DictationEngine(
        EngineConfig config,
        MicrophoneCapture microphone,
        Func<float[], DecodeResult> decode,
        Func<float[], int, TailAnalysis> analyzeWindow,
        Func<float[], int, double> measureVoicedMs)
    {
        _config = config;
        _mic = microphone;
        (_ring, _maxSessionSeconds) = CreateSessionRing(config);
        _decode = decode;
        _analyzeWindow = analyzeWindow;
        _measureVoicedMs = measureVoicedMs;
    }

    // ---- lifecycle --------------------------------------------------------

    public void Warmup()
    {
        WhisperRuntime.Initialize(_config.ForcedBackend);
        // The catch filter applies only when the GPU was requested; a CPU factory failure
        // propagates to the caller.
        try
        {
            _factory = WhisperRuntime.CreateFactory(_config.ModelPath, _config.UseGpu, _config.GpuDevice);
        }
        catch when (_config.UseGpu)
        {
            // GPU factory failed despite runtime check (driver mismatch) -> CPU.
            _factory = WhisperRuntime.CreateFactory(_config.ModelPath, useGpu: false, gpuDevice: null);
        }

        // CpuThreads gives ProcessorCount − 2 clamped to 2..8, e.g. 12 cores → 8 threads and 4
        // cores → 2.
        _decoder = new UtteranceDecoder(_factory, _config.Language, _config.PromptBias, CpuThreads());
        _gate = new SpeechGate(_config.VadModelPath);
        // Binding the functions here is what lets StartSession's warmup check pass.
        _decode = _decoder.Decode;
        _analyzeWindow = _gate.AnalyzeWindow;
        _measureVoicedMs = _gate.MeasureVoicedMs;

        // One silent decode so the first real chunk doesn't pay CUDA/JIT cost.
        _decode(new float[SampleRate]);
        Runtime = WhisperRuntime.DescribeRuntime();
    }

    public void StartSession(bool attachMicrophone = true)
    {
        CancellationTokenSource sessionCts;
        Thread? rollbackLoopThread = null;
        Thread? rollbackDecodeThread = null;
        CancellationTokenSource? rollbackCts = null; // non-null only when we must tear the attempt down
        ExceptionDispatchInfo? failure = null;       // microphone/thread-start exception
        lock (_stateGate)
        {
            // A second start while active is a silent no-op rather than an error.
            if (_sessionActive)
            {
                return;
            }
            if (_stopTask is { IsCompleted: false })
            {
                throw new InvalidOperationException("The previous dictation session is still stopping.");
            }
            if (_decode is null || _analyzeWindow is null || _measureVoicedMs is null)
            {
                throw new InvalidOperationException("Warmup must complete before starting a session.");
            }
            if (_decodeAbandoned)
            {
                throw new InvalidOperationException("The recognition engine must be rebuilt after a decode timeout.");
            }

            // Clearing the ring restarts the absolute sample timeline at 0, which is why every
            // index field is reset to 0 with it.
            _ring.Clear();
            _jobs.Clear();
            _inUtterance = false;
            _decodeBusy = false;
            _checkpointBusy = false;
            _sessionStartIdx = 0;
            _utteranceStartIdx = 0;
            _lastCommittedCutIdx = 0;
            _lastQuietIdx = 0;
            _suppressBeforeIdx = 0;
            _nextCheckpointIdx = 0;
            _lastPreviewTicks = 0;
            _lastCommittedText = string.Empty;
            _lastStablePreview = string.Empty;
            _finalDecodeFault = null;
            _finalDecodeRecoveryText = null;
            _flushDone = null;
            _stopTask = null;
            _sessionStoppedRaised = 0;
            // Activated before the microphone starts so the first callbacks are not dropped by
            // OnSamples.
            _sessionActive = true;

            _cts?.Dispose();
            // A local source, so the rollback below can tell whether _cts still belongs to this
            // attempt.
            sessionCts = new CancellationTokenSource();
            _cts = sessionCts;
            var loopThreadStarted = false;
            var decodeThreadStarted = false;
            try
            {
                // With false, samples arrive only through FeedTestSamples.
                if (attachMicrophone)
                {
                    _mic.SamplesAvailable += OnSamples;
                    _mic.CaptureFailed += OnCaptureFailed;
                    _mic.Start(_config.MicDeviceNumber);
                }

                // Background threads, so a worker stuck in a native call does not keep the process
                // alive.
                _loopThread = new Thread(() => Loop(sessionCts.Token)) { IsBackground = true, Name = "cd-engine-loop" };
                _decodeThread = new Thread(() => DecodeLoop(sessionCts.Token)) { IsBackground = true, Name = "cd-engine-decode" };
                _loopThread.Start();
                loopThreadStarted = true;
                _decodeThread.Start();
                decodeThreadStarted = true;
            }
            catch (Exception exception)
            {
                // Deactivate and signal both potentially-started workers under _stateGate so nothing new can be
                // queued, then cancel so any parked wait wakes. No Wait/Join inside the lock (the decode worker needs
                // this gate to wake); the bounded joins happen below, outside it. Only if a worker actually started do
                // we borrow it into the rollback — otherwise a native microphone or Start() failure would invent a
                // dummy worker, and a Thread.Start() failure would join a worker that does not exist.
                _sessionActive = false;
                _mic.SamplesAvailable -= OnSamples;
                _mic.CaptureFailed -= OnCaptureFailed;
                // Stop errors here are swallowed so the original start failure is the one
                // rethrown.
                try { _mic.Stop(); } catch { }
                _jobs.Clear(); _inUtterance = false; _decodeBusy = false; _checkpointBusy = false;
                _flushDone = null; _stopTask = null;
                sessionCts.Cancel();
                SignalDecoder();
                rollbackLoopThread = loopThreadStarted ? _loopThread : null;
                rollbackDecodeThread = decodeThreadStarted ? _decodeThread : null;
                _loopThread = null; _decodeThread = null;
                rollbackCts = sessionCts;
                // Captured so the rethrow keeps the original stack trace.
                failure = ExceptionDispatchInfo.Capture(exception);
            }
        }
        if (failure is null)
        {
            return;
        }

        // Bounded reclamation, deliberately OUTSIDE _stateGate: the decode worker may be finishing a model call and
        // then needs the gate to wake. A thread genuinely stuck inside native model/device I/O cannot be killed; after
        // the bound we observe "still alive", stop waiting for each one, and move on. The ORIGINAL start failure is
        // preserved and rethrown below.
        var joinTimeout = TimeSpan.FromMilliseconds(500);
        // Neither join runs on the worker's own thread, which would otherwise wait on itself for
        // the full timeout.
        if (rollbackLoopThread is not null && !ReferenceEquals(rollbackLoopThread, Thread.CurrentThread))
        {
            rollbackLoopThread.Join(joinTimeout);
        }
        if (rollbackDecodeThread is not null && !ReferenceEquals(rollbackDecodeThread, Thread.CurrentThread))
        {
            rollbackDecodeThread.Join(joinTimeout);
        }

        lock (_stateGate)
        {
            // Preserve a session that another caller may already have started before the rollback gate was
            // reacquired. Only dispose/clear state still owned by this attempt.
            if (ReferenceEquals(_cts, rollbackCts))
            {
                _cts = null;
            }
        }
        // Disposed whether or not _cts still pointed at it, since this attempt created it.
        rollbackCts?.Dispose();
        // Rethrows the microphone or thread-start exception with its original stack.
        failure.Throw();
    }

    /// <summary>Inject samples directly (integration tests; drives the same path as the mic callback).</summary>
    public void FeedTestSamples(float[] samples) => OnSamples(samples);

    public Task<StopResult> StopSessionAsync(TimeSpan? watchdog = null)
    {
        Task<StopResult> stopTask;
        lock (_stateGate)
        {
            // A repeated stop returns the same task, even one that has already finished.
            if (_stopTask is not null)
            {
                stopTask = _stopTask;
            }
            else if (!_sessionActive)
            {
                stopTask = Task.FromResult(StopResult.AlreadyStopped);
            }
            else
            {
                // Cleared first so OnSamples drops later callbacks and the loop stops scheduling
                // new work.
                _sessionActive = false;
                _mic.SamplesAvailable -= OnSamples;
                _mic.CaptureFailed -= OnCaptureFailed;
                _mic.Stop();
                // Pending checkpoints and previews are discarded, while already queued finals
                // still run.
                _jobs.DropNonFinal();
                // A checkpoint already running may still finish, but its result is dropped because
                // the session is now inactive.
                _checkpointBusy = false;

                // Do not truncate the tail: queue remaining voiced audio as final.
                if (_inUtterance)
                {
                    var end = _ring.TotalWritten;
                    // The open tail becomes a final only if it is longer than 4000 samples (0.25
                    // s).
                    if (end - _utteranceStartIdx > (long)(SampleRate * 0.25))
                    {
                        QueueFinalLocked(_utteranceStartIdx, end, _activeGeneration);
                    }
                    _inUtterance = false;
                }

                // Continuations run asynchronously, so completing the flush inside _stateGate
                // never runs the stop continuation inline on the decode thread while it holds the
                // lock.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _flushDone = done;
                // With nothing queued and the decoder idle, this completes the flush at once.
                TryCompleteFlushLocked();
                // Wakes the decode thread so it drains the remaining finals.
                SignalDecoder();

                var activeCts = _cts ?? throw new InvalidOperationException("The active session has no cancellation source.");
                // The threads are captured now so the stop joins this session's workers.
                var loopThread = _loopThread;
                var decodeThread = _decodeThread;
                _stopTask = CompleteStopAsync(
                    done.Task,
                    watchdog ?? DefaultStopWatchdog,
                    activeCts,
                    loopThread,
                    decodeThread);
                stopTask = _stopTask;
            }
        }
        return stopTask;
    }

    /// <summary>
    /// Suppress new speech starts until the near-end microphone loopback from a selected
    /// system cue has traveled acoustically to the selected capture device. An utterance that
    /// starts afterwards never reaches back before that point, so the cue is not transcribed.
    /// </summary>
    public void SuppressCaptureFor(TimeSpan duration)
    {
        // Example: 0.5 s is 8000 samples, so speech may open only after the ring passes
        // TotalWritten + 8000.
        var sampleDuration = (long)(duration.TotalSeconds * SampleRate);
        _suppressBeforeIdx = _ring.TotalWritten + sampleDuration;
    }

    private async Task<StopResult> CompleteStopAsync(
        Task flushed,
        TimeSpan watchdog,
        CancellationTokenSource sessionCts,
        Thread? loopThread,
        Thread? decodeThread)
    {
        // The flush races the watchdog; whichever task finishes first decides the outcome.
        var completed = ReferenceEquals(await Task.WhenAny(flushed, Task.Delay(watchdog)).ConfigureAwait(false), flushed);
        var timedOut = !completed;
        string? recoveryText = null;
        string? faultMessage = null;
        // On timeout the decoder is presumed stuck, so the engine is marked abandoned and the
        // queue is dropped.
        if (timedOut)
        {
            lock (_stateGate)
            {
                _decodeAbandoned = true;
                _jobs.Clear();
                // Recovery text is the last preview, or null when it is blank.
                recoveryText = string.IsNullOrWhiteSpace(_lastStablePreview) ? null : _lastStablePreview;
            }

            faultMessage = "Recognition took too long to finish. Your last stable words were preserved and the voice engine is restarting.";
            EngineFault?.Invoke(faultMessage);
        }
        else
        {
            lock (_stateGate)
            {
                // A flush can finish after a final decode failed; the stop then reports Completed
                // false with the recorded fault and recovery text.
                if (!string.IsNullOrWhiteSpace(_finalDecodeFault))
                {
                    completed = false;
                    recoveryText = _finalDecodeRecoveryText;
                    faultMessage = _finalDecodeFault;
                }
            }
        }

        // Cancelling ends the loop's wait and the decode thread's semaphore wait.
        sessionCts.Cancel();
        SignalDecoder();
        if (loopThread is not null && !ReferenceEquals(loopThread, Thread.CurrentThread))
        {
            loopThread.Join(TimeSpan.FromMilliseconds(500));
        }
        // After a timeout the decode thread is not joined, since it may still be inside a native
        // decode.
        if (!timedOut && decodeThread is not null && !ReferenceEquals(decodeThread, Thread.CurrentThread))
        {
            decodeThread.Join(TimeSpan.FromMilliseconds(500));
        }

        // Raises SessionStopped once per session, even if a self-stop failure path also tries.
        RaiseSessionStoppedOnce();
        return new StopResult(Completed: completed, TimedOut: timedOut, recoveryText, faultMessage);
    }

    // ---- audio callback ----------------------------------------------------

    private void OnSamples(float[] samples)
    {
        // Late callbacks after a stop are ignored, so the ring stops growing.
        if (!_sessionActive)
        {
            return;
        }
        _ring.Write(samples);
        var rms = SpeechGate.Rms(samples);
        // Peak-hold meter: a louder block takes over at once, a quieter one decays the level by
        // 0.82 per callback, e.g. 0.1 → 0.082.
        _smoothedLevel = Math.Max(rms, _smoothedLevel * 0.82f);
        // Scaled by 6 and clamped, so an RMS of 0.1 shows 0.6 and anything at or above about 0.167
        // shows 1.
        LevelChanged?.Invoke(Math.Clamp(_smoothedLevel * 6f, 0f, 1f));
    }

    private void OnCaptureFailed(Exception exception)
    {
        // The fault is raised first, then the session stops through the normal flush path.
        EngineFault?.Invoke("Microphone stopped: " + exception.Message);
        RequestSelfStop("microphone recovery");
    }

    // ---- producer loop: endpointing + checkpoints + preview scheduling -----

    private void Loop(CancellationToken ct)
    {
        // 25600 samples is 1.6 s at 16 kHz.
        const int WindowSamples = 25_600; // 1.6s VAD window at the tail
        while (!ct.IsCancellationRequested)
        {
            // Waits 90 ms between passes and returns at once on cancellation.
            if (ct.WaitHandle.WaitOne(90))
            {
                return;
            }
            if (!_sessionActive)
            {
                continue;
            }

            var total = _ring.TotalWritten;
            // Under 4000 samples (0.25 s) there is too little audio to analyse.
            if (total < SampleRate / 4)
            {
                continue;
            }

            var from = Math.Max(0L, total - WindowSamples);
            var window = _ring.Read(from, total);
            // Voice detection runs outside the lock so the decode thread is not blocked while it
            // works.
            var tail = _analyzeWindow!(window, SampleRate);

            var finalQueued = false;
            var forceSelfStop = false;
            lock (_stateGate)
            {
                // Re-checked because a stop may have happened during the analysis.
                if (!_sessionActive)
                {
                    continue;
                }
                // Example: a 1200 s cap triggers once 19,200,000 samples are written;
                // _sessionStartIdx is always 0 here.
                if (total - _sessionStartIdx >= _maxSessionSeconds * SampleRate)
                {
                    forceSelfStop = true;
                }
                else if (!_inUtterance)
                {
                    // Speech opens an utterance only once the ring has passed any suppression
                    // index.
                    if (tail.SpeechActive && total > _suppressBeforeIdx)
                    {
                        _inUtterance = true;
                        _activeGeneration = ++_generationCounter;
                        var leadIn = (long)(0.35 * SampleRate); // 350 ms pre-roll so cut-offs survive
                        // Example: _lastQuietIdx 48000 with 5600 samples of pre-roll gives a start
                        // of 42400, unless the suppression index or the oldest kept sample is
                        // later.
                        _utteranceStartIdx = Math.Max(
                            Math.Max(_lastQuietIdx - leadIn, _suppressBeforeIdx),
                            _ring.OldestAvailable);
                        // Setting the cut to the start means the utterance's first job has no
                        // forced overlap.
                        _lastCommittedCutIdx = _utteranceStartIdx;
                        _lastCommittedText = string.Empty;
                        _nextCheckpointIdx = _utteranceStartIdx + SecondsToSamples(_config.CheckpointSeconds);
                    }
                    else
                    {
                        _lastQuietIdx = total;
                    }
                    continue;
                }

                // The endpoint check runs before checkpoint and preview scheduling, so a pass that
                // ends the utterance schedules nothing else.
                if (tail.SilenceMsAtEnd >= _config.EndpointSilenceMs)
                {
                    // End the utterance where the trailing quiet run began, keeping 180 ms of it as padding.
                    const long TrailPaddingSamples = 2880;
                    // Example: total 160000 with 600 ms of trailing silence → 160000 − 9600 + 2880
                    // = 153280.
                    var endIdx = total - (long)(tail.SilenceMsAtEnd / 1000.0 * SampleRate) + TrailPaddingSamples;
                    endIdx = Math.Clamp(endIdx, _utteranceStartIdx, total);
                    // A stretch of 3200 samples (0.2 s) or less is dropped, but the utterance
                    // still ends.
                    if (endIdx - _utteranceStartIdx > (long)(0.2 * SampleRate))
                    {
                        QueueFinalLocked(_utteranceStartIdx, endIdx, _activeGeneration);
                        finalQueued = true;
                    }
                    _inUtterance = false;
                    _lastQuietIdx = total;
                }
                else if (total >= _nextCheckpointIdx && !_checkpointBusy)
                {
                    QueueCheckpointLocked(_utteranceStartIdx, total, _activeGeneration);
                    _nextCheckpointIdx = total + SecondsToSamples(CheckpointRetry.TotalSeconds);
                }
                else if (!_checkpointBusy
                    && total - _utteranceStartIdx >= (long)(0.8 * SampleRate)
                    && Environment.TickCount64 - _lastPreviewTicks >= _config.PreviewCadenceMs)
                {
                    _lastPreviewTicks = Environment.TickCount64;
                    // A preview decodes at most the last 15 s (240000 samples).
                    var previewStart = Math.Max(_utteranceStartIdx, total - 15L * SampleRate);
                    EnqueueLocked(new DecodeJob(DecodeJobKind.Preview, _ring.Read(previewStart, total), _activeGeneration,
                        previewStart, total, previewStart, ForcedOverlap: false));
                }
            }

            // Events and the self-stop are raised after the lock is released.
            if (finalQueued)
            {
                ThinkingStarted?.Invoke();
            }
            if (forceSelfStop)
            {
                RequestSelfStop("maximum session duration");
            }
        }
    }

    /// <summary>
    /// Example: start 100000, cut 104000, oldest 102000 → samples read from 102000 with unique
    /// start 104000, so the job is flagged as overlapping.
    /// </summary>
    private void QueueFinalLocked(long start, long end, long generation)
    {
        var (safeStart, uniqueStart) = NormalizeAvailableRange(start, _lastCommittedCutIdx, _ring.OldestAvailable);
        var samples = _ring.Read(safeStart, end);
        // Nothing left in the ring means no job is queued.
        if (samples.Length == 0)
        {
            return;
        }

        var overlap = safeStart < uniqueStart;
        EnqueueLocked(new DecodeJob(DecodeJobKind.Final, samples, generation, safeStart, end, uniqueStart, overlap));
    }

    private void QueueCheckpointLocked(long start, long end, long generation)
    {
        var (safeStart, uniqueStart) = NormalizeAvailableRange(start, _lastCommittedCutIdx, _ring.OldestAvailable);
        var samples = _ring.Read(safeStart, end);
        if (samples.Length == 0)
        {
            return;
        }

        var overlap = safeStart < uniqueStart;
        // The busy flag is set only when a job is actually queued, so an empty read never blocks
        // later checkpoints.
        _checkpointBusy = true;
        EnqueueLocked(new DecodeJob(DecodeJobKind.Checkpoint, samples, generation, safeStart, end, uniqueStart, overlap));
    }

    /// <summary>
    /// Example: start 1000, unique 5000, oldest 3000 → (3000, 5000); with oldest 6000 → (6000,
    /// 6000), leaving no overlap.
    /// </summary>
    internal static (long StartIndex, long UniqueStartIndex) NormalizeAvailableRange(
        long requestedStart, long requestedUniqueStart, long oldestAvailable)
    {
        // Preserve enough consecutive audio for the timestamp cut math, while keeping the
        // timeline seam at the T_cut requested before the ring advanced.
        var safeStart = Math.Max(requestedStart, oldestAvailable);
        var safeUniqueStart = Math.Max(requestedUniqueStart, safeStart);
        return (safeStart, safeUniqueStart);
    }

    private void EnqueueLocked(DecodeJob job)
    {
        _jobs.Enqueue(job);
        SignalDecoder();
    }

    // ---- decoder worker: one job at a time, final > checkpoint > preview ---

    private void DecodeLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Consumes one permit; cancellation ends the loop.
                _decodeSignal.Wait(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            DecodeJob? job;
            lock (_stateGate)
            {
                // A permit with an empty queue, such as the stop's wake-up, only re-checks whether
                // the flush can complete.
                if (!_jobs.TryDequeue(out job))
                {
                    TryCompleteFlushLocked();
                    continue;
                }
                _decodeBusy = true;
            }

            try
            {
                // Decoding runs outside _stateGate; each Process method takes the lock only to
                // check and update shared state.
                switch (job!.Kind)
                {
                    case DecodeJobKind.Final:
                        ProcessFinal(job);
                        break;
                    case DecodeJobKind.Checkpoint:
                        ProcessCheckpoint(job);
                        break;
                    case DecodeJobKind.Preview:
                        ProcessPreview(job);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed final counts as a session fault reported in the stop result, not as a
                // warning.
                if (job!.Kind == DecodeJobKind.Final)
                {
                    RecordFinalFault(ex);
                }
                else
                {
                    // A failed checkpoint pushes the next attempt at least 2 s past the current
                    // ring end, but only for the same live utterance.
                    if (job.Kind == DecodeJobKind.Checkpoint)
                    {
                        lock (_stateGate)
                        {
                            if (_sessionActive
                                && _inUtterance
                                && _activeGeneration == job.Generation)
                            {
                                _nextCheckpointIdx = Math.Max(
                                    _nextCheckpointIdx,
                                    _ring.TotalWritten + SecondsToSamples(CheckpointRetry.TotalSeconds));
                            }
                        }
                    }

                    EngineWarning?.Invoke("Recognition preview hiccup: " + ex.Message);
                }
            }
            finally
            {
                lock (_stateGate)
                {
                    _decodeBusy = false;
                    // The flag is cleared whatever the outcome so checkpoints and previews can be
                    // scheduled again.
                    if (job!.Kind == DecodeJobKind.Checkpoint)
                    {
                        _checkpointBusy = false;
                    }
                    TryCompleteFlushLocked();
                }
            }
        }

        // A last flush check after cancellation, for a stop still waiting on an idle, empty
        // decoder.
        lock (_stateGate)
        {
            TryCompleteFlushLocked();
        }
    }

    private void ProcessFinal(DecodeJob job)
    {
        var trimmed = TrimLeadingSilence(job.Samples);
        // Null means both attempts failed and the fault is already recorded and raised.
        var result = DecodeFinalWithRecovery(trimmed);
        if (result is null)
        {
            return;
        }
        LastDecodeTime = result.DecodeTime;
        // After a watchdog timeout the stop has already reported, so a late final is dropped.
        if (_decodeAbandoned || result.Text.Length == 0)
        {
            return;
        }
        var voicedMs = _measureVoicedMs!(trimmed, SampleRate);
        if (HallucinationFilter.IsLikelyHallucination(result.Text, voicedMs / 1000.0, result.MaxNoSpeech))
        {
            return;
        }

        string text;
        lock (_stateGate)
        {
            // Re-checked under the lock because a timeout can land during filtering. Finals carry
            // no generation check, so they commit even after their utterance has ended.
            if (_decodeAbandoned)
            {
                return;
            }
            // Passes the last committed text and the overlap flag so a phrase decoded twice across
            // a checkpoint seam is not emitted twice.
            text = SeamDeduplicator.RemoveForcedOverlap(_lastCommittedText, result.Text, job.ForcedOverlap);
            // The utterance's preview is committed now, so it must not be offered as recovery
            // text.
            _lastStablePreview = string.Empty;
            if (text.Length > 0)
            {
                _lastCommittedText = text;
            }
        }
        if (text.Length == 0)
        {
            return;
        }

        // Duration counts only the unique audio, e.g. end 160000 and unique start 104000 → 3.5 s.
        var durationSeconds = Math.Max(0, job.EndIndex - job.UniqueAudioStartIndex) / (double)SampleRate;
        UtteranceCommitted?.Invoke(new CommittedUtterance(
            text,
            TimeSpan.FromSeconds(durationSeconds),
            result.DecodeTime));
    }

    private DecodeResult? DecodeFinalWithRecovery(float[] samples)
    {
        Exception? lastError = null;
        // Two attempts in total: the first call and one retry.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                return _decode!(samples);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        var message = "Recognition could not finish after one retry: " + (lastError?.Message ?? "unknown decoder failure");
        lock (_stateGate)
        {
            // The earliest fault message and recovery text of the session are kept.
            _finalDecodeFault ??= message;
            if (string.IsNullOrWhiteSpace(_finalDecodeRecoveryText) && !string.IsNullOrWhiteSpace(_lastStablePreview))
            {
                _finalDecodeRecoveryText = _lastStablePreview;
            }
        }

        EngineFault?.Invoke(message);
        return null;
    }

    /// <summary>
    /// Handles exceptions thrown after decoding, including one from an UtteranceCommitted handler,
    /// since ProcessFinal raises it inside DecodeLoop's try.
    /// </summary>
    private void RecordFinalFault(Exception exception)
    {
        var message = "Recognition could not safely finish: " + exception.Message;
        lock (_stateGate)
        {
            _finalDecodeFault ??= message;
            if (string.IsNullOrWhiteSpace(_finalDecodeRecoveryText) && !string.IsNullOrWhiteSpace(_lastStablePreview))
            {
                _finalDecodeRecoveryText = _lastStablePreview;
            }
        }

        EngineFault?.Invoke(message);
    }

    private void ProcessCheckpoint(DecodeJob job)
    {
        // Exceptions from this decode reach DecodeLoop, which reschedules the checkpoint and
        // raises a warning.
        var result = _decode!(job.Samples);
        LastDecodeTime = result.DecodeTime;
        if (_decodeAbandoned)
        {
            return;
        }
        var jobDuration = TimeSpan.FromSeconds(job.Samples.Length / (double)SampleRate);
        // A null selection means no usable cut point in this window.
        var selected = CheckpointPlanner.Select(result.Segments, jobDuration);
        if (selected is null)
        {
            lock (_stateGate)
            {
                if (_sessionActive && _inUtterance && _activeGeneration == job.Generation)
                {
                    // The retry is never earlier than the time already scheduled, and lands at
                    // least 2 s after this job's end.
                    _nextCheckpointIdx = Math.Max(
                        _nextCheckpointIdx,
                        job.EndIndex + SecondsToSamples(CheckpointRetry.TotalSeconds));
                }
            }
            return;
        }

        // Example: a cut at 6.4 s gives an offset of 102400 samples, clamped into the job.
        var cutOffset = (int)Math.Round(selected.Cut.TotalSeconds * SampleRate);
        cutOffset = Math.Clamp(cutOffset, 0, job.Samples.Length);
        // Only audio before the cut is measured, to match the text being committed.
        var voicedMs = _measureVoicedMs!(job.Samples[..cutOffset], SampleRate);
        if (HallucinationFilter.IsLikelyHallucination(selected.Text, voicedMs / 1000.0, result.MaxNoSpeech))
        {
            return;
        }

        CommittedUtterance? committed = null;
        lock (_stateGate)
        {
            // A stopped session, a new utterance or an abandoned engine makes this result stale.
            if (!_sessionActive
                || !_inUtterance
                || _activeGeneration != job.Generation
                || _decodeAbandoned)
            {
                return;
            }

            var cutSample = job.StartIndex + cutOffset;
            // The cut must advance past the last commit and stay strictly inside the job.
            if (cutSample <= _lastCommittedCutIdx || cutSample >= job.EndIndex)
            {
                return;
            }

            var text = SeamDeduplicator.RemoveForcedOverlap(_lastCommittedText, selected.Text, job.ForcedOverlap);
            // Example: job start 100000, unique start 104000, offset 102400 → cut 202400 → 98400
            // samples, about 6.15 s.
            var committedEnd = cutSample - job.UniqueAudioStartIndex;
            _lastCommittedCutIdx = cutSample;
            // The next window begins 4000 samples before the cut while the unique start stays at
            // the cut, so the next job is a forced-overlap job.
            _utteranceStartIdx = Math.Max(cutSample - SecondsToSamples(CheckpointOverlap.TotalSeconds), _ring.OldestAvailable);
            _nextCheckpointIdx = _utteranceStartIdx + SecondsToSamples(_config.CheckpointSeconds);
            _lastStablePreview = string.Empty;
            // If deduplication leaves no text the indices still advance, but nothing is emitted.
            if (text.Length > 0)
            {
                _lastCommittedText = text;
                committed = new CommittedUtterance(
                    text,
                    TimeSpan.FromSeconds(committedEnd / (double)SampleRate),
                    result.DecodeTime);
            }
        }

        if (committed is not null)
        {
            // Raised outside the lock.
            UtteranceCommitted?.Invoke(committed);
        }
    }

    private void ProcessPreview(DecodeJob job)
    {
        var trimmed = TrimLeadingSilence(job.Samples);
        // Trimmed audio under 8000 samples (0.5 s) is not worth a preview decode.
        if (trimmed.Length < SampleRate / 2)
        {
            return;
        }
        var result = _decode!(trimmed);
        var text = result.Text;
        // A no-speech probability of 0.8 or more discards the preview.
        if (text.Length == 0 || result.MaxNoSpeech >= 0.8f)
        {
            return;
        }

        lock (_stateGate)
        {
            if (!_sessionActive || !_inUtterance || _activeGeneration != job.Generation || _decodeAbandoned)
            {
                return;
            }
            // Stored as the recovery text that a failed or timed-out stop returns.
            _lastStablePreview = text;
        }

        PreviewUpdated?.Invoke(text);
    }

    private float[] TrimLeadingSilence(float[] samples)
    {
        // 4000 samples of lead-in are kept before the first loud frame.
        const int paddingSamples = SampleRate / 4;     // 250 ms before first speech

        const int FrameSize = 800; // 50 ms
        const float Threshold = 0.01f;
        var firstSpeech = -1;
        // 800-sample (50 ms) frames; a trailing partial frame is never examined.
        for (var start = 0; start + FrameSize <= samples.Length; start += FrameSize)
        {
            if (SpeechGate.Rms(samples.AsSpan(start, FrameSize)) > Threshold)
            {
                firstSpeech = start;
                break;
            }
        }

        // Covers no loud frame (−1) and speech within the first 4000 samples; both return the
        // input unchanged.
        if (firstSpeech <= paddingSamples)
        {
            return samples;
        }

        // Example: first loud frame at 16000 → the result starts at 12000.
        return samples[(firstSpeech - paddingSamples)..];
    }

    private void TryCompleteFlushLocked()
    {
        if (!_sessionActive && !_decodeBusy && _jobs.Count == 0)
        {
            // TrySetResult makes repeated checks harmless once the flush has completed.
            _flushDone?.TrySetResult(true);
        }
    }

    private void SignalDecoder()
    {
        try
        {
            // SemaphoreSlim(0) has no small maximum, so a full semaphore would need billions of
            // unconsumed permits.
            _decodeSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake-up permit is already present; the worker will drain the current queue.
        }
        catch (ObjectDisposedException)
        {
            // The engine has already been disposed.
        }
    }

    private void RaiseSessionStoppedOnce()
    {
        // StartSession resets the flag, so SessionStopped fires once per session.
        if (Interlocked.Exchange(ref _sessionStoppedRaised, 1) == 0)
        {
            SessionStopped?.Invoke();
        }
    }

    /// <summary>
    /// Negative input yields 0, e.g. 2 s → 32000 and −1 s → 0.
    /// </summary>
    private static long SecondsToSamples(double seconds) => (long)Math.Round(Math.Max(0, seconds) * SampleRate);

    private static int CpuThreads() => Math.Clamp(Environment.ProcessorCount - 2, 2, 8);

    private static (FloatRing Ring, double MaxSessionSeconds) CreateSessionRing(EngineConfig config)
    {
        // A missing, non-positive or non-finite value becomes 1200 s, and the result is clamped to
        // 30..3600 s.
        var seconds = Math.Clamp(
            config.MaxSessionSeconds is > 0 and var value && double.IsFinite(value) ? value : 20 * 60,
            30,
            60 * 60);
        // The largest value, 3600 s, is 57,600,000 samples and fits an int, so the checked cast
        // does not throw for any clamped value.
        var requestedSamples = checked((int)Math.Ceiling(seconds * SampleRate));
        // The ring starts at no more than 120 s (1,920,000 samples), with the full session length
        // passed as its second size.
        var initialSamples = Math.Min(requestedSamples, SampleRate * 120);
        return (new FloatRing(initialSamples, requestedSamples), seconds);
    }

    /// <summary>
    /// Late microphone failure can happen after the visible UI is no longer running a dictation-cancellation
    /// scope. Stop the captured utterance and rebuild the recognition worker before opening a new microphone.
    /// </summary>
    private void RequestSelfStop(string reason)
    {
        try
        {
            // A stop that already finished successfully needs no observer; any other gets one so
            // its failure is reported.
            var stop = StopSessionAsync();
            if (!stop.IsCompletedSuccessfully)
            {
                _ = ObserveSelfStopAsync(stop, reason);
            }
        }
        catch (Exception ex)
        {
            // A synchronous failure, e.g. from the microphone Stop call, is reported and still
            // ends the session for listeners.
            EngineFault?.Invoke("Voice engine could not stop after " + reason + ": " + ex.Message);
            RaiseSessionStoppedOnce();
        }
    }

    private async Task ObserveSelfStopAsync(Task<StopResult> stop, string reason)
    {
        try
        {
            await stop.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            EngineFault?.Invoke("Voice engine could not stop after " + reason + ": " + ex.Message);
            RaiseSessionStoppedOnce();
        }
    }

    // ---- dispose -----------------------------------------------------------

    public void Dispose()
    {
        try
        {
            // Blocks for up to the 3 s watchdog plus the thread joins.
            StopSessionAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
        }
        catch
        {
            // The synchronous dispose path remains best effort; an abandoned native call must not hang it.
        }
        // Cancels again in case the stop failed before cancelling.
        _cts?.Cancel();
        SignalDecoder();
        _loopThread?.Join(TimeSpan.FromMilliseconds(500));
        // True when no decode thread was ever created.
        var decodeExited = _decodeThread?.Join(TimeSpan.FromMilliseconds(500)) ?? true;
        _mic.Dispose();
        _gate?.Dispose();
        // The decoder and factory are freed only once the decode thread has exited, since it may
        // still be inside a native decode call.
        if (decodeExited)
        {
            _decoder?.Dispose();
            _factory?.Dispose();
        }
        _cts?.Dispose();
        _decodeSignal.Dispose();
    }
}
