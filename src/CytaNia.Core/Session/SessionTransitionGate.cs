namespace CytaNia.Core.Session;

public enum StartRequestResult
{
    Accepted,
    Queued,
    Rejected
}

public enum StartCompletionResult
{
    Completed,
    CompletedAndStopRequested,
    NotStarting
}

public enum StopRequestResult
{
    Started,
    Queued,
    Cancelled,
    AlreadyStopping,
    NotActive
}

public enum StopCompletionResult
{
    NoQueuedStart,
    QueuedStartPending
}

/// <summary>
/// Serialises session starts and stops: Idle → Starting → Running → Stopping → Idle. A stop asked
/// for while starting runs as soon as the start completes; a start asked for while stopping runs
/// once the stop completes. Not thread-safe: the caller holds its own lock around every call.
/// </summary>
public sealed class SessionTransitionGate
{
    private enum State
    {
        Idle,
        Starting,
        Running,
        Stopping
    }

    private State _state;
    private bool _stopRequestedDuringStart;
    private bool _startQueuedDuringStop;
    private bool _disposed;

    public bool IsActive => _state != State.Idle;
    public bool IsRunning => _state == State.Running;

    public StartRequestResult RequestStart()
    {
        if (_disposed) return StartRequestResult.Rejected;
        switch (_state)
        {
            case State.Idle:
                _state = State.Starting;
                _stopRequestedDuringStart = false;
                return StartRequestResult.Accepted;
            case State.Stopping:
                _startQueuedDuringStop = true;
                return StartRequestResult.Queued;
            default:
                return StartRequestResult.Rejected;
        }
    }

    public void StartFailed()
    {
        _state = State.Idle;
        _stopRequestedDuringStart = false;
        _startQueuedDuringStop = false;
    }

    public StartCompletionResult CompleteStart()
    {
        if (_state != State.Starting) return StartCompletionResult.NotStarting;
        if (_stopRequestedDuringStart)
        {
            _stopRequestedDuringStart = false;
            _state = State.Stopping;
            return StartCompletionResult.CompletedAndStopRequested;
        }
        _state = State.Running;
        return StartCompletionResult.Completed;
    }

    public StopRequestResult RequestStop(bool cancelQueuedStart)
    {
        switch (_state)
        {
            case State.Running:
                _state = State.Stopping;
                return StopRequestResult.Started;
            case State.Starting:
                _stopRequestedDuringStart = true;
                return StopRequestResult.Queued;
            case State.Stopping when _startQueuedDuringStop && cancelQueuedStart:
                _startQueuedDuringStop = false;
                return StopRequestResult.Cancelled;
            case State.Stopping:
                return StopRequestResult.AlreadyStopping;
            default:
                return StopRequestResult.NotActive;
        }
    }

    /// <summary>
    /// The engine stopped on its own. True when the caller must now run the stop; false when a
    /// coordinated stop is already under way, or, while starting, the stop is deferred to the start's completion.
    /// </summary>
    public bool BeginExternalStop()
    {
        switch (_state)
        {
            case State.Running:
                _state = State.Stopping;
                return true;
            case State.Starting:
                _stopRequestedDuringStart = true;
                return false;
            default:
                return false;
        }
    }

    public StopCompletionResult CompleteStop()
    {
        if (_state == State.Stopping && _startQueuedDuringStop && !_disposed)
        {
            _startQueuedDuringStop = false;
            _state = State.Starting;
            return StopCompletionResult.QueuedStartPending;
        }
        _state = State.Idle;
        _startQueuedDuringStop = false;
        return StopCompletionResult.NoQueuedStart;
    }

    public void Dispose()
    {
        _disposed = true;
        StartFailed();
    }
}
