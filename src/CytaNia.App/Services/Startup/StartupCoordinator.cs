namespace CytaNia.App.Services.Startup;

/// <summary>The startup steps, in the order App runs them.</summary>
public enum StartupPhase
{
    Paths,
    Settings,
    Shell,
    Tray,
    Trigger,
    ModelReadiness,
    Telemetry,
    Updates,
    Licensing,
    Maintenance,
}

public enum StartupStatus
{
    Running,
    Completed,
    Failed,
}

/// <summary>
/// One startup step. A Critical step is awaited and its failure stops startup; an Optional step is
/// only started, and its failure is collected.
/// </summary>
public sealed record StartupStep(StartupPhase Phase, bool IsCritical, Func<CancellationToken, Task> Run)
{
    public static StartupStep Critical(StartupPhase phase, Func<CancellationToken, Task> run) => new(phase, true, run);

    public static StartupStep Optional(StartupPhase phase, Func<CancellationToken, Task> run) => new(phase, false, run);
}

/// <param name="Phase">The phase running or failed; null once startup completed.</param>
/// <param name="Exception">Set only when a critical step failed.</param>
public sealed record StartupSnapshot(StartupStatus Status, StartupPhase? Phase, string Message, Exception? Exception = null);

public sealed record StartupFailure(StartupPhase Phase, Exception Exception);

/// <summary>
/// Runs the startup steps in order on the calling thread. Nothing here switches threads, because
/// the shell steps create WPF objects on the dispatcher.
/// </summary>
public sealed class StartupCoordinator
{
    private readonly IReadOnlyList<StartupStep> _steps;
    private readonly List<Task> _optionalTasks = new();
    private readonly List<StartupFailure> _optionalFailures = new();
    private readonly object _gate = new();

    public StartupCoordinator(IReadOnlyList<StartupStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        _steps = steps;
    }

    /// <summary>Raised on the calling thread at every phase change and at the end.</summary>
    public event Action<StartupSnapshot>? Changed;

    public IReadOnlyList<StartupFailure> OptionalFailures
    {
        get { lock (_gate) return _optionalFailures.ToArray(); }
    }

    /// <summary>
    /// Completed once every critical step has finished and every optional step has started; Failed
    /// at the first critical step that throws, with its phase and exception.
    /// </summary>
    public async Task<StartupSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        foreach (var step in _steps)
        {
            Changed?.Invoke(new StartupSnapshot(StartupStatus.Running, step.Phase, $"Starting {step.Phase}."));
            if (!step.IsCritical)
            {
                var task = RunOptionalAsync(step, cancellationToken);
                lock (_gate) _optionalTasks.Add(task);
                continue;
            }

            try
            {
                await step.Run(cancellationToken);
            }
            catch (Exception exception)
            {
                var failed = new StartupSnapshot(
                    StartupStatus.Failed,
                    step.Phase,
                    $"CytaNia could not finish starting ({step.Phase}): {exception.Message}",
                    exception);
                Changed?.Invoke(failed);
                return failed;
            }
        }

        var completed = new StartupSnapshot(StartupStatus.Completed, null, "CytaNia is ready.");
        Changed?.Invoke(completed);
        return completed;
    }

    /// <summary>Waits for the optional steps started so far; never throws.</summary>
    public Task WaitForOptionalServicesAsync()
    {
        lock (_gate) return Task.WhenAll(_optionalTasks.ToArray());
    }

    private async Task RunOptionalAsync(StartupStep step, CancellationToken cancellationToken)
    {
        // A synchronous throw lands here as well, so it cannot stop the remaining steps.
        try
        {
            await step.Run(cancellationToken);
        }
        catch (Exception exception)
        {
            lock (_gate) _optionalFailures.Add(new StartupFailure(step.Phase, exception));
        }
    }
}
