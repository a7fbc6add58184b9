/*
 * Runs a fixed teardown: a graceful stop with an 18-second budget, engine disposal, a second stop
 * with a 3-second budget to settle after disposal, then identity invalidation. TryStep logs and
 * swallows each step's exception so the later steps still run, and stop's boolean result is
 * discarded.
 */
namespace CytaNia.App.Services;

internal static class SessionShutdownSequence
{
    internal static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(18);
    internal static readonly TimeSpan SettleAfterEngineDisposeTimeout = TimeSpan.FromSeconds(3);

    internal static void Run(Func<TimeSpan, bool> stop, Action disposeEngines, Action invalidateEngineIdentity)
    {
        TryStep(() => { stop(GracefulStopTimeout); }, "session graceful shutdown stop failed");
        TryStep(disposeEngines, "session engine teardown failed");
        TryStep(() => { stop(SettleAfterEngineDisposeTimeout); }, "session post-teardown coordination failed");
        TryStep(invalidateEngineIdentity, "session identity invalidation failed");
    }

    private static void TryStep(Action action, string message)
    {
        try { action(); } catch (Exception exception) { FileLog.Error(message, exception); }
    }
}
