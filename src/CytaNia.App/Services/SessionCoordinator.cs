/*
 * Runs one dictation at a time, from trigger to delivered text. Trigger edges from TriggerService
 * pass through TriggerInterpreter into StartListening or RequestStopAsync. A
 * SessionTransitionGate, held under _gate, decides whether each start or stop runs now, waits
 * behind the opposite transition, or is dropped. A run captures the focused window, opens a
 * delivery session and starts the engine on a worker thread; each committed utterance goes through
 * the personal dictionary and a per-window DictationComposer to delivery, history and
 * TextDelivered. Stopping drains the engine, flushes leftover text, swaps in an engine built
 * during the run or rebuilds a timed-out one, then starts a queued run or publishes Done or Error.
 */
using CytaNia.Core.Dictionary;
using CytaNia.Core.History;
using CytaNia.Core.Session;
using CytaNia.Core.Settings;
using CytaNia.Core.Text;
using CytaNia.Engine;
using CytaNia.Engine.Stt;
using CytaNia.Platform;

namespace CytaNia.App.Services;

/// <summary>
/// Orchestrates trigger → engine → delivery → sounds → history. Owns modifier-only ordering,
/// correction composition, and terminal finalization serialized behind a stop-then-start gate.
/// </summary>
public sealed class SessionCoordinator : IDisposable
{
    private readonly TriggerService _triggers;
    private readonly SoundService _sounds;
    private readonly DeliveryService _delivery;
    private readonly HistoryStore _history;
    private readonly Func<bool> _canDictate;
    /// <summary>
    /// Turns raw press and release edges into start or stop actions. It is told
    /// NotifyStoppedExternally whenever a run ends or fails without a trigger, so its idea of
    /// "recording" matches the coordinator's.
    /// </summary>
    private readonly TriggerInterpreter _interpreter = new();
    /// <summary>
    /// Tracks start, run, stop and any queued opposite request. Every access in this class is made
    /// while holding _gate.
    /// </summary>
    private readonly SessionTransitionGate _transitions = new();
    /// <summary>
    /// One composer per target window handle, so correction and command context stays tied to the
    /// field it was typed into; GetComposer bounds its size.
    /// </summary>
    private readonly Dictionary<nint, DictationComposer> _composers = new();
    /// <summary>
    /// Guards settings, dictionary, both engine slots, model paths, the transition gate, the
    /// composer map and the stored start/stop tasks.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// _engine serves runs; _pendingEngine holds an engine built while a run was active, and
    /// PromotePendingEngineAfterStop makes it current once that run stops.
    /// </summary>
    private DictationEngine? _engine;
    private DictationEngine? _pendingEngine;
    private string? _activeModelPath;
    private string? _pendingModelPath;
    /// <summary>
    /// Latest start and stop tasks, kept so stop requests and StopForShutdownAsync can return or
    /// await whatever transition is in flight.
    /// </summary>
    private Task _coordinatorStartTask = Task.CompletedTask;
    private Task _coordinatorStopTask = Task.CompletedTask;
    /// <summary>
    /// Set when a run starts and cleared when its stop completes; OnCommitted falls back to the
    /// current focus or a fresh delivery session when they are null.
    /// </summary>
    private FocusTarget _target;
    private DeliverySession? _deliverySession;
    private AppSettings _settings;
    private PersonalDictionary _dictionary;
    private long _sessionStartedTicks;
    /// <summary>
    /// _sessionSequence only ever increments; each accepted or queued-and-restarted run takes the
    /// next value as _activeSessionId, which tags the log lines.
    /// </summary>
    private long _sessionSequence;
    private long _activeSessionId;
    /// <summary>
    /// Cleared when a run is accepted or restarted, and set by engine faults, stop failures and
    /// flush failures; CompleteStopAsync reads it to choose Error over Done.
    /// </summary>
    private bool _terminalErrorDuringStop;
    /// <summary>
    /// Ints rather than bools so Interlocked.Exchange and Volatile.Read can be used on them;
    /// nonzero means set.
    /// </summary>
    private int _shutdownRequested;
    private int _disposed;

    public event Action<SessionVisualState, string?>? StateChanged;
    public event Action<float>? LevelChanged;
    public event Action<string>? PreviewChanged;
    public event Action<string, TimeSpan, TimeSpan, DeliveryStatus>? TextDelivered;
    public event Action<string>? Faulted;
    public event Action? EngineChanged;

    public bool EngineReady => _engine is not null;
    public string? ActiveModelPath => _activeModelPath;
    public string? RuntimeDescription { get; private set; }
    public TimeSpan LastDecodeTime => _engine?.LastDecodeTime ?? TimeSpan.Zero;

    private sealed record EngineLaunchSettings(
        string Language,
        string PromptBias,
        int MicrophoneDeviceNumber,
        int MaxSessionSeconds,
        string PreferredBackend);

    public SessionCoordinator(
        TriggerService triggers,
        SoundService sounds,
        HistoryStore history,
        AppSettings settings,
        Func<bool>? canDictate = null)
    {
        _triggers = triggers;
        _sounds = sounds;
        _history = history;
        _settings = settings;
        _canDictate = canDictate ?? (() => true);
        _dictionary = new PersonalDictionary(settings.Dictionary);

        _delivery = new DeliveryService(
            clipboardOwner: () => _triggers.MessageWindowHandle,
            recoveryJournal: new PendingDeliveryJournal(DataPaths.PendingDeliveryFile));

        // Activation mode is read at each edge, so a settings change applies to the next press
        // without resubscribing.
        _triggers.TriggerPressed += t => Handle(_interpreter.OnPressed(t, _settings.Trigger.ActivationMode), "pressed", t);
        _triggers.TriggerReleased += t => Handle(_interpreter.OnReleased(t, _settings.Trigger.ActivationMode), "released", t);
        // A device change resets the interpreter, then stops any run and drops a queued start. The
        // returned task is not awaited.
        _triggers.InputDevicesChanged += () =>
        {
            _interpreter.NotifyStoppedExternally();
            _ = RequestStopAsync(cancelQueuedStart: true, reason: "input-device-change");
        };
        // The interpreter is reset on every lifecycle event, but only Interrupt actually stops the
        // run.
        _triggers.SystemLifecycleChanged += lifecycle =>
        {
            _interpreter.NotifyStoppedExternally();
            if (lifecycle == SystemLifecycleEvent.Interrupt)
                _ = RequestStopAsync(cancelQueuedStart: true, reason: "system-lock-or-suspend");
        };
    }

    /// <summary>Registers a window of the app's own processes to receive delivered text.</summary>
    public IDisposable RegisterOwnAppSink(IntPtr hwnd, Func<string, bool> sink, System.Windows.Threading.Dispatcher? dispatcher = null)
        => _delivery.OwnAppSinks.Register(hwnd, sink, dispatcher);

    public IReadOnlyList<PendingDeliveryItem> PendingDeliveries => _delivery.PendingDeliveries;

    public bool CopyPendingDelivery(string text) => _delivery.CopyForRecovery(text);

    public bool DismissPendingDelivery(string id) => _delivery.DismissPendingDelivery(id);

    public void ApplySettings(AppSettings settings)
    {
        // Settings and dictionary are swapped together so CaptureLaunchSettingsLocked and
        // GetComposer never pair new settings with an old dictionary. Engines already built keep
        // the launch settings captured when they were made, and cached composers keep their
        // options until ResetComposerContexts.
        lock (_gate)
        {
            _settings = settings;
            _dictionary = new PersonalDictionary(settings.Dictionary);
        }
        _sounds.Enabled = settings.Sounds.Enabled;
        _sounds.Volume = settings.Sounds.Volume;
    }

    /// <summary>
    /// Same as TryInitializeEngine, but the success flag is discarded.
    /// </summary>
    public void InitializeEngine(string modelPath)
        => TryInitializeEngine(modelPath, canActivate: null);

    public bool TryInitializeEngine(string modelPath, Func<bool>? canActivate = null)
        => TryInitializeEngine(modelPath, launchSettings: null, forceRebuild: false, canActivate);

    public bool TryReconfigureEngine(
        string modelPath,
        string language,
        int microphoneDeviceNumber,
        Func<bool>? canActivate = null)
    {
        EngineLaunchSettings launchSettings;
        lock (_gate)
            launchSettings = CaptureLaunchSettingsLocked() with
            {
                Language = language,
                MicrophoneDeviceNumber = microphoneDeviceNumber,
            };

        // Language and microphone are captured when a speech session starts. A model switch
        // therefore always constructs a fresh engine from this snapshot, so those two choices
        // apply on the next dictation without a manual restart.
        return TryInitializeEngine(modelPath, launchSettings, forceRebuild: true, canActivate);
    }

    /// <summary>
    /// When the same model path (case-insensitive) is already active and no rebuild is forced, no
    /// engine is built and the result is just canActivate, or true if none was given. Otherwise a
    /// new engine is built and warmed outside the lock, so trigger handling is not blocked
    /// meanwhile; canActivate is then checked twice, before and under the lock. An exception from
    /// CreateEngine reaches the caller.
    /// </summary>
    private bool TryInitializeEngine(
        string modelPath,
        EngineLaunchSettings? launchSettings,
        bool forceRebuild,
        Func<bool>? canActivate)
    {
        // Checked again under the lock so an operation arriving during shutdown cannot create
        // and then orphan a new engine.
        if (IsShuttingDownOrDisposed()) return false;
        DictationEngine? stale = null;
        var changed = false;
        var abandoned = false;
        lock (_gate)
        {
            if (IsShuttingDownOrDisposed()) return false;
            if (!forceRebuild && _engine is not null && string.Equals(_activeModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                return canActivate?.Invoke() != false;
            launchSettings ??= CaptureLaunchSettingsLocked();
        }

        var replacement = CreateEngine(modelPath, launchSettings);
        if (IsShuttingDownOrDisposed() || canActivate is not null && !canActivate())
        {
            replacement.Dispose();
            return false;
        }

        // Three outcomes: abandon the new engine, park it as pending while a run is active
        // (disposing any engine already pending), or make it current at once and dispose the old
        // one.
        lock (_gate)
        {
            if (IsShuttingDownOrDisposed() || canActivate is not null && !canActivate())
            {
                abandoned = true;
            }
            else if (_transitions.IsActive)
            {
                stale = _pendingEngine;
                _pendingEngine = replacement;
                _pendingModelPath = modelPath;
            }
            else
            {
                stale = _engine;
                ActivateEngine(replacement, modelPath);
                changed = true;
            }
        }

        if (abandoned)
        {
            replacement.Dispose();
            return false;
        }

        // Disposal and event raising happen after the lock is released, so subscribers and engine
        // teardown never run while holding _gate.
        stale?.Dispose();
        if (changed) RaiseSafely(EngineChanged, "engine-changed");
        return true;
    }

    private bool IsShuttingDownOrDisposed()
        => Volatile.Read(ref _shutdownRequested) != 0 || Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// The engine is warmed before any handler is attached. If warmup or wiring throws, it is
    /// disposed and the exception rethrown. Every handler first checks that this engine is still
    /// current. Level, preview and thinking need a running session; commits, warnings and faults
    /// are also accepted while stopping, so tail text drained by StopSessionAsync is still
    /// delivered.
    /// </summary>
    private DictationEngine CreateEngine(string modelPath, EngineLaunchSettings? launchSettings = null)
    {
        lock (_gate)
            launchSettings ??= CaptureLaunchSettingsLocked();

        var backend = EngineBackendPreference.Parse(launchSettings.PreferredBackend);
        var cfg = new EngineConfig(
            ModelPath: modelPath,
            VadModelPath: DataPaths.VadModelFile,
            Language: launchSettings.Language,
            PromptBias: launchSettings.PromptBias,
            MicDeviceNumber: launchSettings.MicrophoneDeviceNumber,
            MaxSessionSeconds: launchSettings.MaxSessionSeconds,
            ForcedBackend: backend.Runtime,
            UseGpu: backend.UseGpu,
            GpuDevice: backend.GpuDevice);

        var engine = new DictationEngine(cfg);
        try
        {
            engine.Warmup();
            engine.LevelChanged += level =>
            {
                if (IsCurrentEngineRun(engine, includeStopping: false))
                    RaiseSafely(LevelChanged, level, "level-changed");
            };
            engine.PreviewUpdated += preview =>
            {
                if (IsCurrentEngineRun(engine, includeStopping: false))
                    RaiseSafely(PreviewChanged, preview, "preview-changed");
            };
            engine.UtteranceCommitted += utterance =>
            {
                if (IsCurrentEngineRun(engine, includeStopping: true))
                    OnCommitted(utterance);
            };
            engine.ThinkingStarted += () =>
            {
                if (IsCurrentEngineRun(engine, includeStopping: false))
                    PublishState(SessionVisualState.Writing, null);
            };
            engine.EngineWarning += warning =>
            {
                if (IsCurrentEngineRun(engine, includeStopping: true))
                    FileLog.Warn("engine warning: " + warning);
            };
            engine.EngineFault += fault =>
            {
                // A fault during shutdown drain must not be reported as recoverable idle state.
                if (!IsCurrentEngineRun(engine, includeStopping: true)) return;
                // Makes the stop that follows end in Error rather than Done.
                lock (_gate) _terminalErrorDuringStop = true;
                FileLog.Error("engine fault: " + fault);
                RaiseSafely(Faulted, fault, "faulted");
                PublishState(SessionVisualState.Error, fault);
            };
            // Not filtered here; OnEngineSessionStopped does its own engine and state check.
            engine.SessionStopped += () => OnEngineSessionStopped(engine);
            return engine;
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Must be called while holding _gate, since it reads both _settings and _dictionary.
    /// </summary>
    private EngineLaunchSettings CaptureLaunchSettingsLocked()
        => new(
            _settings.Language,
            _dictionary.BuildPromptBias(500),
            _settings.MicrophoneDeviceNumber,
            _settings.MaxRecordingSeconds,
            _settings.PreferredBackend);

    /// <summary>
    /// Called only while holding _gate. Example descriptions: backend "Cpu" gives the processor
    /// message; backend "B" with device name "D" gives "Running on D (B)"; backend "B" with an
    /// empty name gives "Running with B acceleration".
    /// </summary>
    private void ActivateEngine(DictationEngine engine, string modelPath)
    {
        _engine = engine;
        _activeModelPath = modelPath;
        var runtime = engine.Runtime;
        RuntimeDescription = runtime is null ? null
            : runtime.Backend.Equals("Cpu", StringComparison.OrdinalIgnoreCase)
                ? "Running on your processor"
                : (runtime.DeviceName is { Length: > 0 } name
                    ? $"Running on {name} ({runtime.Backend})"
                    : "Running with " + runtime.Backend + " acceleration");
    }

    /// <summary>
    /// includeStopping chooses between IsActive, which also covers a run being stopped, and
    /// IsRunning. A replaced engine fails the reference check, so its late callbacks are ignored.
    /// </summary>
    private bool IsCurrentEngineRun(DictationEngine engine, bool includeStopping)
    {
        lock (_gate)
            return ReferenceEquals(_engine, engine)
                && (includeStopping ? _transitions.IsActive : _transitions.IsRunning);
    }

    /// <summary>
    /// Handles a session the engine ended by itself. BeginExternalStop returns false when a
    /// coordinated stop already owns this stop; then nothing more happens here. Otherwise the stop
    /// is completed with stopAlreadyStarted true, which skips publishing the Writing state.
    /// </summary>
    private void OnEngineSessionStopped(DictationEngine engine)
    {
        var started = false;
        lock (_gate)
        {
            if (!ReferenceEquals(_engine, engine) || !_transitions.IsActive) return;
            started = _transitions.BeginExternalStop();
        }

        if (!started)
        {
            FileLog.Info($"session run={_activeSessionId} engine-stop observed during coordinated stop");
            return;
        }

        FileLog.Info($"session run={_activeSessionId} engine initiated stop");
        _coordinatorStopTask = CompleteStopAsync(engine, stopAlreadyStarted: true);
    }

    /// <summary>
    /// TriggerAction.None is neither logged nor acted on.
    /// </summary>
    private void Handle(TriggerAction action, string edge, long ticks)
    {
        if (action != TriggerAction.None)
            FileLog.Info($"trigger ticks={ticks} edge={edge} action={action} thread={Environment.CurrentManagedThreadId}");
        switch (action)
        {
            case TriggerAction.Start: StartListening(); break;
            case TriggerAction.Stop: _ = RequestStopAsync(cancelQueuedStart: true, reason: "trigger"); break;
        }
    }

    public void StartListening()
    {
        if (Volatile.Read(ref _shutdownRequested) != 0) return;
        // A refusal resets the interpreter so the next press is treated as a fresh start, not a
        // stop.
        if (!_canDictate())
        {
            RaiseSafely(Faulted,
                "Your free trial has ended. Open CytaNia to activate a license and keep dictating.",
                "faulted");
            _interpreter.NotifyStoppedExternally();
            return;
        }

        StartRequestResult result;
        DictationEngine? engine;
        var sessionId = 0L;
        lock (_gate)
        {
            // Only an Accepted start takes a new session id and clears the error flag. A Queued
            // start is launched later by CompleteStopAsync, once the run being stopped finishes.
            result = _transitions.RequestStart();
            engine = _engine;
            if (result == StartRequestResult.Accepted)
            {
                sessionId = ++_sessionSequence;
                _activeSessionId = sessionId;
                _terminalErrorDuringStop = false;
            }
        }

        if (result == StartRequestResult.Queued)
        {
            FileLog.Info($"session run={_activeSessionId} start queued while previous run stops");
            return;
        }
        if (result == StartRequestResult.Rejected) return;
        // With no engine, StartFailed returns the gate to idle so later triggers are not stuck
        // behind a start that never ran.
        if (engine is null)
        {
            lock (_gate) _transitions.StartFailed();
            RaiseSafely(Faulted, "CytaNia is still getting your voice model ready.", "faulted");
            _interpreter.NotifyStoppedExternally();
            return;
        }

        var startTask = StartListeningCoreAsync(engine, sessionId);
        // Stored so a stop requested during startup, or shutdown, can await it.
        lock (_gate) _coordinatorStartTask = startTask;
    }

    /// <summary>
    /// Focus is captured before the engine starts, so text goes to the window the user was in when
    /// they pressed the trigger. StartSession runs on a worker thread.
    /// </summary>
    private async Task StartListeningCoreAsync(DictationEngine engine, long sessionId)
    {
        try
        {
            _target = FocusTracker.Capture();
            _deliverySession = _delivery.BeginSession(_target);
            _sessionStartedTicks = Environment.TickCount64;
            PublishState(SessionVisualState.Starting, _target.FriendlyAppName);
            await Task.Run(() => engine.StartSession(attachMicrophone: true)).ConfigureAwait(false);
            // Capture is muted for the start sound's length plus 60 ms: a 200 ms sound mutes 260
            // ms. This happens only when sounds are on and volume is above 0.001.
            if (_sounds.Enabled && _sounds.Volume > 0.001)
                engine.SuppressCaptureFor(_sounds.DurationOf(AppSound.StartListening) + TimeSpan.FromMilliseconds(60));

            StartCompletionResult result;
            lock (_gate) result = _transitions.CompleteStart();
            // A stop arrived while the microphone was starting (RequestStop returned Queued). It
            // runs now and is awaited, so the start task that stop caller received finishes only
            // after the stop.
            if (result == StartCompletionResult.CompletedAndStopRequested)
            {
                FileLog.Info($"session run={sessionId} start completed with stop already requested");
                var stopTask = CompleteStopAsync(engine, stopAlreadyStarted: false);
                lock (_gate) _coordinatorStopTask = stopTask;
                await stopTask.ConfigureAwait(false);
                return;
            }

            // The start sound and Listening state appear only if the start completed normally and
            // this engine still runs; other completion results publish nothing.
            if (result == StartCompletionResult.Completed && IsCurrentEngineRun(engine, includeStopping: false))
            {
                _sounds.Play(AppSound.StartListening);
                FileLog.Info($"session run={sessionId} started target={_target.FriendlyAppName} thread={Environment.CurrentManagedThreadId}");
                PublishState(SessionVisualState.Listening, _target.FriendlyAppName);
            }
        }
        catch (Exception ex)
        {
            // Any failure here (focus capture, delivery session or engine start) releases the gate
            // and clears per-run state, so a later trigger can start again.
            lock (_gate)
            {
                _transitions.StartFailed();
                _target = null;
                _deliverySession = null;
            }
            FileLog.Error("start listening failed", ex);
            RaiseSafely(Faulted, "The microphone couldn't start. Check that another app isn't blocking it.", "faulted");
            PublishState(SessionVisualState.Error, null);
            _interpreter.NotifyStoppedExternally();
        }
    }

    /// <summary>
    /// Unlike trigger and device stops, this does not cancel a queued start; OnCommitted calls it
    /// for a voice command.
    /// </summary>
    public Task StopListeningAsync() => RequestStopAsync(cancelQueuedStart: false, reason: "voice-command");

    /// <summary>
    /// Returns the task a caller can await. Cancelled drops a queued start and returns the running
    /// stop. Queued returns the start task, which runs the stop when it completes. Started with an
    /// engine launches a new stop. Any other result, or no engine, returns the current stop task.
    /// </summary>
    private Task RequestStopAsync(bool cancelQueuedStart, string reason)
    {
        DictationEngine? engine;
        StopRequestResult result;
        Task currentStop, currentStart;
        lock (_gate)
        {
            engine = _engine;
            result = _transitions.RequestStop(cancelQueuedStart);
            currentStop = _coordinatorStopTask;
            currentStart = _coordinatorStartTask;
        }

        if (result == StopRequestResult.Cancelled)
        {
            FileLog.Info($"session run={_activeSessionId} queued start cancelled by {reason}");
            return currentStop;
        }
        if (result == StopRequestResult.Queued)
        {
            FileLog.Info($"session run={_activeSessionId} stop queued until microphone start completes reason={reason}");
            return currentStart;
        }
        if (result != StopRequestResult.Started || engine is null)
            return currentStop;

        FileLog.Info($"session run={_activeSessionId} stop requested reason={reason}");
        _coordinatorStopTask = CompleteStopAsync(engine, stopAlreadyStarted: false);
        return _coordinatorStopTask;
    }

    private async Task CompleteStopAsync(DictationEngine engine, bool stopAlreadyStarted)
    {
        StopResult result;
        long stoppingSessionId;
        // Captured for the final log line before a queued restart can replace _activeSessionId.
        lock (_gate) stoppingSessionId = _activeSessionId;
        if (!stopAlreadyStarted) PublishState(SessionVisualState.Writing, null);

        try
        {
            // An exception becomes a StopResult whose fault is the exception message, which later
            // forces the Error outcome.
            result = await Task.Run(() => engine.StopSessionAsync()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            FileLog.Error("stop listening failed", ex);
            result = new StopResult(false, false, null, ex.Message);
            lock (_gate)
            {
                _terminalErrorDuringStop = true;
            }
        }

        // Text the engine could only hand back at stop goes through the normal commit path, so
        // dictionary, composer, history and delivery all apply to it.
        if (!string.IsNullOrWhiteSpace(result.RecoverableText))
            OnCommitted(new CommittedUtterance(result.RecoverableText, TimeSpan.Zero, TimeSpan.FromSeconds(15)));

        DeliveryReceipt? finalReceipt = null;
        // A null delivery session yields no receipt, and no flush outcome is reported.
        try { finalReceipt = _deliverySession?.TryFlush(); }
        catch (Exception ex)
        {
            // The recovery journal deliberately remains in place when a flush cannot be confirmed.
            FileLog.Error("final delivery flush failed; recovery journal retained", ex);
            lock (_gate)
            {
                _terminalErrorDuringStop = true;
            }
        }
        // Every undispatched receipt with a message raises Faulted, but only the listed statuses
        // also force the Error outcome.
        if (finalReceipt is not null && !finalReceipt.WasDispatched)
        {
            // Undispatched tail text is not a success: never show the normal "delivered" toast
            // when the OS refused the input (e.g. foreground window rejects injected keystrokes).
            var message = finalReceipt.Message;
            if (message is { Length: > 0 })
                RaiseSafely(Faulted, finalReceipt.Message, "faulted");
            // Text left on the clipboard or in recovery ends the session in Error, not Done.
            if (finalReceipt.Status is DeliveryStatus.BufferedOnClipboard or DeliveryStatus.BlockedOnClipboard or DeliveryStatus.Failed)
                lock (_gate) _terminalErrorDuringStop = true;
        }
        // During shutdown no engine is promoted or rebuilt, so none is created while engines are
        // being aborted.
        if (Volatile.Read(ref _shutdownRequested) == 0)
        {
            PromotePendingEngineAfterStop();
            // If a pending engine was just promoted, it already disposed this engine and _engine
            // no longer matches, so RebuildTimedOutEngine returns without rebuilding or disposing
            // again.
            if (result.TimedOut) RebuildTimedOutEngine(engine);
        }

        DictationEngine? restartEngine = null;
        long restartSessionId = 0;
        StopCompletionResult completion;
        bool hadFailure;
        lock (_gate)
        {
            completion = _transitions.CompleteStop();
            // hadFailure is computed before a queued restart clears the error flag, so the
            // stopping run's result is not lost.
            hadFailure = _terminalErrorDuringStop || !string.IsNullOrWhiteSpace(result.Fault);
            _target = null;
            _deliverySession = null;
            if (completion == StopCompletionResult.QueuedStartPending)
            {
                // A start queued during shutdown is released instead of launched. A queued start
                // that has no engine or is no longer allowed is also released, and this stop ends
                // normally.
                if (Volatile.Read(ref _shutdownRequested) != 0)
                {
                    _transitions.StartFailed();
                    completion = StopCompletionResult.NoQueuedStart;
                }
                else
                {
                restartEngine = _engine;
                restartSessionId = ++_sessionSequence;
                _activeSessionId = restartSessionId;
                _terminalErrorDuringStop = false;
                if (restartEngine is null || !_canDictate())
                {
                    _transitions.StartFailed();
                    completion = StopCompletionResult.NoQueuedStart;
                }
                }
            }
        }

        FileLog.Info($"session run={stoppingSessionId} stopped completed={result.Completed} timeout={result.TimedOut} restart={completion == StopCompletionResult.QueuedStartPending}");
        // The restart is awaited, so this stop task finishes only after the queued start has
        // finished, which shutdown relies on.
        if (completion == StopCompletionResult.QueuedStartPending && restartEngine is not null)
        {
            var startTask = StartListeningCoreAsync(restartEngine, restartSessionId);
            lock (_gate) _coordinatorStartTask = startTask;
            await startTask.ConfigureAwait(false);
            return;
        }

        // Done plays the stop sound. Error reports the engine fault or a generic message telling
        // the user that undelivered text is still in recovery.
        _interpreter.NotifyStoppedExternally();
        if (!hadFailure)
        {
            _sounds.Play(AppSound.StopDone);
            PublishState(SessionVisualState.Done, null);
        }
        else
        {
            var message = string.IsNullOrWhiteSpace(result.Fault)
                ? "CytaNia stopped safely, but one finishing step failed. Any undelivered text remains in recovery."
                : result.Fault;
            RaiseSafely(Faulted, message, "faulted");
            PublishState(SessionVisualState.Error, message);
        }
    }

    /// <summary>
    /// Only promotes when both pending engine and path are set. The replaced engine is disposed
    /// after the lock is released.
    /// </summary>
    private void PromotePendingEngineAfterStop()
    {
        DictationEngine? stale = null;
        var changed = false;
        lock (_gate)
        {
            if (_pendingEngine is not null && _pendingModelPath is not null)
            {
                stale = _engine;
                ActivateEngine(_pendingEngine, _pendingModelPath);
                changed = true;
                _pendingEngine = null;
                _pendingModelPath = null;
            }
        }
        stale?.Dispose();
        if (changed) RaiseSafely(EngineChanged, "engine-changed");
    }

    /// <summary>
    /// Called from engine callbacks and from CompleteStopAsync. No exception leaves this method;
    /// failures are only logged, so neither caller sees them.
    /// </summary>
    private void OnCommitted(CommittedUtterance utterance)
    {
        try
        {
            // A commit can arrive after stop cleared _target; it then goes to whatever window has
            // focus now.
            var target = _target ?? FocusTracker.Capture();

            var composer = GetComposer(target.Hwnd);
            // Dictionary replacements run before composition, so voice commands and corrections
            // see the replaced words.
            var processed = _dictionary.ApplyReplacements(utterance.RawText);
            var result = composer.Compose(processed);

            // The stop runs without waiting, and the rest of this utterance is still erased and
            // delivered.
            if (result.StopRequested) _ = StopListeningAsync();

            // A null delivery session counts as a failed erase.
            if (result.CharsToErase > 0 && _deliverySession?.TryErase(result.CharsToErase) != true)
                RaiseSafely(Faulted,
                    "CytaNia did not erase text because the original field no longer had focus.",
                    "faulted");

            if (result.TextToInsert.Length > 0)
            {
                // History is saved before delivery, but its failure is reported only after the
                // delivered-text event.
                var saveFailed = _settings.History.Enabled
                    && !TryPersistOptionalHistory(() => _history.Append(
                        target.FriendlyAppName,
                        result.TextToInsert,
                        (long)utterance.AudioDuration.TotalMilliseconds));

                // The session is recreated lazily for commits that arrive after stop cleared it.
                // A local keeps the session if stop clears the field meanwhile.
                var session = _deliverySession ??= _delivery.BeginSession(target);
                // Faulted is raised only for an undispatched receipt that has a message;
                // TextDelivered is raised either way, with the receipt status.
                var receipt = session.Deliver(result.TextToInsert);
                if (!receipt.WasDispatched)
                {
                    var message = receipt.Message;
                    if (message is { Length: > 0 })
                        RaiseSafely(Faulted, receipt.Message, "faulted");
                }
                RaiseSafely(TextDelivered, result.TextToInsert, utterance.AudioDuration, utterance.DecodeTime, receipt.Status, "text-delivered");

                if (saveFailed)
                    RaiseSafely(Faulted,
                        "Your dictation was handled, but CytaNia could not save the optional History copy.",
                        "faulted");
            }

            // Don't clobber a Stop requested from a voice command while delivering.
            if (IsCurrentRunListening()) PublishState(SessionVisualState.Listening, target.FriendlyAppName);
        }
        catch (Exception ex)
        {
            FileLog.Error("commit handling failed", ex);
        }
    }

    /// <summary>
    /// History is optional convenience. A save failure is logged, then delivery continues.
    /// </summary>
    internal static bool TryPersistOptionalHistory(Action append)
    {
        try
        {
            append();
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("optional history write failed; delivery continued", ex);
            return false;
        }
    }

    /// <summary>
    /// The timed-out engine is cleared under the lock first, so a start during the rebuild gets the
    /// "model not ready" fault instead of using it. It is then disposed in finally, whether or not
    /// a replacement was built or a path existed. If the rebuild fails, _engine stays null until an
    /// engine is initialized again.
    /// </summary>
    private void RebuildTimedOutEngine(DictationEngine timedOutEngine)
    {
        string? path;
        lock (_gate)
        {
            if (!ReferenceEquals(_engine, timedOutEngine)) return;
            path = _activeModelPath;
            _engine = null;
            _activeModelPath = null;
            RuntimeDescription = null;
        }

        try
        {
            if (path is null) return;
            // Built with the current settings, not the timed-out engine's launch snapshot.
            var replacement = CreateEngine(path);
            lock (_gate) ActivateEngine(replacement, path);
            RaiseSafely(EngineChanged, "engine-changed");
            return;
        }
        catch (Exception ex)
        {
            FileLog.Error("engine rebuild after timeout failed", ex);
            RaiseSafely(Faulted, "The voice engine could not restart. Open Settings and choose your voice model again.", "faulted");
        }
        finally
        {
            // Dispose the timed-out engine after replacement instead of leaking its native resources.
            timedOutEngine.Dispose();
        }
    }

    /// <summary>
    /// New composers take the voice-command and filler options current at creation. Once more than
    /// 24 windows are cached, the whole map is cleared before adding the new one: with 25 cached, a
    /// 26th window leaves a map holding only itself, and every other window's context is lost.
    /// </summary>
    private DictationComposer GetComposer(IntPtr hwnd)
    {
        lock (_gate)
        {
            if (_composers.TryGetValue(hwnd, out var composer)) return composer;
            composer = new DictationComposer(new ComposeOptions(
                _settings.VoiceCommandsEnabled, _settings.RemoveFillers));
            // Bound the map in case many distinct windows pass through.
            if (_composers.Count > 24) _composers.Clear();
            _composers[hwnd] = composer;
            return composer;
        }
    }

    /// <summary>
    /// The next commit for each window creates a fresh composer using the current settings.
    /// </summary>
    public void ResetComposerContexts()
    {
        lock (_gate) _composers.Clear();
    }

    /// <summary>Exit only after every queued terminal callback and the live capture stop have completed.</summary>
    public async Task<bool> StopForShutdownAsync(TimeSpan? timeout = null)
    {
        Interlocked.Exchange(ref _shutdownRequested, 1);
        _interpreter.NotifyStoppedExternally();
        var deadline = DateTimeOffset.UtcNow + (timeout ?? SessionShutdownSequence.GracefulStopTimeout);
        // Two separate requests close the narrow window before CompleteStop acknowledges a stop
        // that was already running. The second request never extends the shared deadline.
        var firstStop = RequestStopAsync(cancelQueuedStart: true, reason: "shutdown");
        var requestedFinalStop = RequestStopAsync(cancelQueuedStart: true, reason: "shutdown-final");
        try
        {
            await WaitWithinDeadlineAsync(firstStop, deadline).ConfigureAwait(false);
            await WaitWithinDeadlineAsync(requestedFinalStop, deadline).ConfigureAwait(false);
            while (true)
            {
                Task start, stop;
                bool active;
                lock (_gate)
                {
                    start = _coordinatorStartTask;
                    stop = _coordinatorStopTask;
                    active = _transitions.IsActive;
                }
                if (!active) return true;
                await WaitWithinDeadlineAsync(Task.WhenAll(start, stop), deadline).ConfigureAwait(false);
                lock (_gate) active = _transitions.IsActive;
                if (!active) return true;
                await WaitWithinDeadlineAsync(Task.Delay(10), deadline).ConfigureAwait(false);
            }
        }
        catch (TimeoutException)
        {
            // Never make app exit depend on an uncancelled native call.
            FileLog.Warn("session shutdown stop timed out; engine disposal will use its bounded recovery path");
            return false;
        }
        catch (Exception ex)
        {
            FileLog.Error("session shutdown stop failed; engine disposal will use its bounded recovery path", ex);
            return false;
        }
    }

    /// <summary>
    /// Throws at once once the deadline has passed. Otherwise WaitAsync throws TimeoutException
    /// when time runs out; the awaited task itself is not cancelled and keeps running.
    /// </summary>
    private static Task WaitWithinDeadlineAsync(Task task, DateTimeOffset deadline)
    {
        var remaining = deadline - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) throw new TimeoutException();
        return task.WaitAsync(remaining);
    }

    public void Dispose()
    {
        // Only the first call does anything. The callbacks handed to SessionShutdownSequence are a
        // blocking graceful stop, a forced engine abort, and a final reset of engine and model
        // references under _gate.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        SessionShutdownSequence.Run(
            timeout => StopForShutdownAsync(timeout).GetAwaiter().GetResult(),
            AbortActiveEngines,
            () =>
            {
                lock (_gate)
                {
                    _transitions.Dispose();
                    _engine = null;
                    _pendingEngine = null;
                    _activeModelPath = null;
                    _pendingModelPath = null;
                    RuntimeDescription = null;
                }
            });
    }

    /// <summary>
    /// Logged with the current session id before subscribers run.
    /// </summary>
    private void PublishState(SessionVisualState state, string? detail)
    {
        FileLog.Info($"session run={_activeSessionId} state={state} thread={Environment.CurrentManagedThreadId}");
        RaiseSafely(StateChanged, state, detail, "state-changed");
    }

    // Event subscribers run in their own code. One faulted tray/session subscriber must not
    // prevent later subscribers from learning that recording stopped.
    private static void RaiseSafely(Action? handlers, string name)
    {
        if (handlers is null) return;
        // GetInvocationList takes a snapshot, so each subscriber present at raise time is called
        // in order and one throwing does not skip the rest.
        foreach (Action subscriber in handlers.GetInvocationList())
        {
            try { subscriber(); }
            catch (Exception ex) { FileLog.Error("session event " + name + " subscriber failed", ex); }
        }
    }

    /// <summary>
    /// Same per-subscriber isolation for each event arity this class raises.
    /// </summary>
    private static void RaiseSafely<T>(Action<T>? handlers, T value, string name)
    {
        if (handlers is null) return;
        foreach (Action<T> subscriber in handlers.GetInvocationList())
        {
            try { subscriber(value); }
            catch (Exception ex) { FileLog.Error("session event " + name + " subscriber failed", ex); }
        }
    }

    private static void RaiseSafely<T1, T2>(Action<T1, T2>? handlers, T1 first, T2 second, string name)
    {
        if (handlers is null) return;
        foreach (Action<T1, T2> subscriber in handlers.GetInvocationList())
        {
            try { subscriber(first, second); }
            catch (Exception ex) { FileLog.Error("session event " + name + " subscriber failed", ex); }
        }
    }

    private static void RaiseSafely<T1, T2, T3, T4>(Action<T1, T2, T3, T4>? handlers, T1 first, T2 second, T3 third, T4 fourth, string name)
    {
        if (handlers is null) return;
        foreach (Action<T1, T2, T3, T4> subscriber in handlers.GetInvocationList())
        {
            try { subscriber(first, second, third, fourth); }
            catch (Exception ex) { FileLog.Error("session event " + name + " subscriber failed", ex); }
        }
    }

    /// <summary>
    /// Unlike IsCurrentEngineRun, this checks only that some engine exists and a run is running,
    /// not which engine it is.
    /// </summary>
    private bool IsCurrentRunListening()
    {
        lock (_gate)
            return _engine is not null && _transitions.IsRunning;
    }

    /// <summary>
    /// References are read under the lock, but disposal happens outside it. The finally block
    /// disposes the pending engine even when there is no active engine, and skips it when both
    /// slots hold the same instance, so nothing is disposed twice.
    /// </summary>
    private void AbortActiveEngines()
    {
        DictationEngine? engine;
        DictationEngine? pending;
        lock (_gate)
        {
            engine = _engine;
            pending = _pendingEngine;
        }
        try
        {
            if (engine is null) return;
            engine.Dispose();
        }
        finally
        {
            if (!ReferenceEquals(pending, engine)) pending?.Dispose();
        }
    }
}
