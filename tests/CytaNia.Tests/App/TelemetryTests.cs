/*
 * Checks TelemetryService against a local server. Events go to a TelemetrySpool file first and are
 * removed only after the server accepts a flush, and switching telemetry off stops both spooling
 * and sending. A second test works on the spool alone: it skips a torn trailing line and drops the
 * oldest items once it is past its bound.
 */
using System.Net.Http;
using CytaNia.App.Services;
using CytaNia.App.Services.Telemetry;
using CytaNia.Core.Settings;
using CytaNia.Platform.Diagnostics;

namespace CytaNia.Tests.App;

public sealed class TelemetryTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cytania-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds a service whose transport posts under api/t/ on the test server, and the enabled
    /// delegate lets a test switch telemetry off partway through.
    /// </summary>
    private TelemetryService Service(LocalHttpServer server, TelemetrySpool spool, Func<bool> enabled) => new(
        "install-1", "3.3.0", enabled, () => "trial", () => new AppSettings(), spool,
        new HttpTelemetryTransport(new HttpClient(), server.BaseUrl + "api/t/"),
        () => new DeviceProfileSnapshot("10.0", "X64", 4, 8, 1, []));

    [Fact]
    public async Task EventsAreSpooledThenFlushed_RemovedOnlyWhenAccepted_AndNothingGoesWhileOff()
    {
        var status = 200;
        using var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, status));
        var spool = new TelemetrySpool(Path.Combine(_dir, "telemetry.jsonl"));
        var enabled = true;
        var telemetry = Service(server, spool, () => enabled);

        telemetry.Start();
        // Start sends a hello request in the background, so the test polls until the server has
        // seen it.
        await Until(() => server.Requests.Any(request => request.Path == "/api/t/hello"));
        telemetry.TrackDictation(2.5, TimeSpan.FromMilliseconds(640), "MediumEN", ok: true);
        // Tracking only writes to the spool, and nothing is posted until FlushNowAsync.
        Assert.Single(spool.ReadAll());
        await telemetry.FlushNowAsync();
        Assert.Empty(spool.ReadAll());
        // Exactly one events request has been made, and its body carries the event type, the
        // decode time in whole milliseconds and the install id.
        var events = server.Requests.Single(request => request.Path == "/api/t/events").Body;
        Assert.Contains("\"type\":\"dictation\"", events);
        Assert.Contains("\"decode_ms\":640", events);
        Assert.Contains("\"install_id\":\"install-1\"", events);

        // A 503 reply refuses the batch, so the new event stays in the spool for a later flush.
        status = 503;
        telemetry.Event("app_updated", new { from = "3.2.0", to = "3.3.0" });
        await telemetry.FlushNowAsync();
        Assert.Equal("app_updated", Assert.Single(spool.ReadAll()).Event.Type);

        // Off: nothing is spooled and nothing is sent, not even the spooled event.
        enabled = false;
        var sent = server.Requests.Count;
        telemetry.Event("onboarding_completed");
        telemetry.TrackDictation(1, TimeSpan.FromSeconds(1), "MediumEN", ok: true);
        await telemetry.FlushNowAsync();
        telemetry.Dispose();
        // The request count is unchanged, so neither the flush nor Dispose sent anything while
        // disabled, and the one spooled item is the app_updated event left from the refused flush.
        Assert.Equal(sent, server.Requests.Count);
        Assert.Single(spool.ReadAll());
    }

    [Fact]
    public void Spool_SkipsATornLastLine_AndDropsTheOldestPastItsBound()
    {
        var path = Path.Combine(_dir, "telemetry.jsonl");
        var spool = new TelemetrySpool(path);
        spool.Enqueue(TelemetryEvent.Create("first_run"));
        spool.Enqueue(TelemetryEvent.Create("trial_started"));
        // Appends half of a JSON line, the way an interrupted write would leave the file.
        File.AppendAllText(path, "{\"id\":\"abc\",\"event\":{\"ty");

        // Only the two complete lines are returned, and the fragment is skipped.
        Assert.Equal(["first_run", "trial_started"], spool.ReadAll().Select(item => item.Event.Type));
        spool.Enqueue(TelemetryEvent.Create("app_updated"));
        // A new spool over the same file reads three items, so the event appended after the torn
        // fragment can still be read.
        Assert.Equal(3, new TelemetrySpool(path).ReadAll().Count);

        // 503 items in all go past the bound, and the three earliest, non-dictation events are the
        // ones dropped.
        for (var i = 0; i < 500; i++) spool.Enqueue(TelemetryEvent.Dictation(i, i, "MediumEN", true));
        var items = spool.ReadAll();
        Assert.Equal(500, items.Count);
        Assert.All(items, item => Assert.Equal("dictation", item.Event.Type));
        // Remove works by item id and deletes exactly the ten items passed.
        spool.Remove(items.Take(10).Select(item => item.Id));
        Assert.Equal(490, spool.ReadAll().Count);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // Cleanup ignores IOException, so a folder that cannot be removed does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
