using CytaNia.App.Services.Startup;

namespace CytaNia.Tests.App;

public sealed class StartupCoordinatorTests
{
    [Fact]
    public async Task RunsStepsInOrder_StartsOptionalStepsWithoutWaiting_AndCollectsTheirFailures()
    {
        var ran = new List<StartupPhase>();
        var slowOptional = new TaskCompletionSource();
        var startup = new StartupCoordinator(
        [
            StartupStep.Critical(StartupPhase.Paths, _ => { ran.Add(StartupPhase.Paths); return Task.CompletedTask; }),
            StartupStep.Optional(StartupPhase.Telemetry, _ => { ran.Add(StartupPhase.Telemetry); throw new InvalidOperationException("offline"); }),
            StartupStep.Optional(StartupPhase.Updates, async _ => { ran.Add(StartupPhase.Updates); await slowOptional.Task; throw new TimeoutException(); }),
            StartupStep.Critical(StartupPhase.Settings, async _ => { await Task.Yield(); ran.Add(StartupPhase.Settings); }),
        ]);
        var seen = new List<StartupSnapshot>();
        startup.Changed += seen.Add;

        var outcome = await startup.RunAsync();

        Assert.Equal(StartupStatus.Completed, outcome.Status);
        Assert.Equal([StartupPhase.Paths, StartupPhase.Telemetry, StartupPhase.Updates, StartupPhase.Settings], ran);
        Assert.Equal(StartupStatus.Completed, seen[^1].Status);
        // The slow optional step is still running, and the run did not wait for it.
        Assert.False(startup.WaitForOptionalServicesAsync().IsCompleted);

        slowOptional.SetResult();
        await startup.WaitForOptionalServicesAsync();
        Assert.Equal([StartupPhase.Telemetry, StartupPhase.Updates], startup.OptionalFailures.Select(failure => failure.Phase));
        Assert.IsType<TimeoutException>(startup.OptionalFailures[1].Exception);
    }

    [Fact]
    public async Task FailingCriticalStep_StopsTheRunWithItsPhaseExceptionAndMessage()
    {
        var ran = new List<StartupPhase>();
        var startup = new StartupCoordinator(
        [
            StartupStep.Critical(StartupPhase.Paths, _ => { ran.Add(StartupPhase.Paths); return Task.CompletedTask; }),
            StartupStep.Critical(StartupPhase.Settings, _ => Task.FromException(new IOException("settings locked"))),
            StartupStep.Critical(StartupPhase.Shell, _ => { ran.Add(StartupPhase.Shell); return Task.CompletedTask; }),
            StartupStep.Optional(StartupPhase.Telemetry, _ => { ran.Add(StartupPhase.Telemetry); return Task.CompletedTask; }),
        ]);
        StartupSnapshot? last = null;
        startup.Changed += snapshot => last = snapshot;

        var outcome = await startup.RunAsync();

        Assert.Equal(StartupStatus.Failed, outcome.Status);
        Assert.Equal(StartupPhase.Settings, outcome.Phase);
        Assert.IsType<IOException>(outcome.Exception);
        Assert.Contains("settings locked", outcome.Message);
        Assert.Equal(outcome, last);
        Assert.Equal([StartupPhase.Paths], ran);
    }
}
