/*
 * Collects anonymous usage events into a spool and posts them through a transport. A hello goes
 * out when collection starts, batched events are flushed 8 seconds after start and then every 75
 * seconds, a heartbeat is sent every 15 minutes, and disposal sends a final flush plus a bye.
 * Collection and sending paths check consent, meaning the revoked flag plus the enabled callback,
 * and swallow exceptions so telemetry failures do not reach callers. _flushGate allows one flush
 * or spool clear at a time, and _sendGate allows one transport post at a time. _lifecycleGate
 * guards the timers and the swappable consent cancellation source, which OptOutAsync cancels and
 * ResumeAfterOptIn replaces.
 */
using System.Threading;
using CytaNia.App.Services.Telemetry;
using CytaNia.Core.Settings;

namespace CytaNia.App.Services;

/// <summary>Anonymous, opt-out observability; never blocks dictate-or-discard.</summary>
public sealed class TelemetryService : IDisposable
{
    private static readonly TimeSpan FirstFlushDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan FlushCadence = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan HeartbeatCadence = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Event types in this set trigger a flush as soon as they are queued instead of waiting for
    /// the next timer tick; matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> ImmediateEvents = new(StringComparer.Ordinal)
    {
        "first_run", "app_updated", "onboarding_completed",
        "license_activated", "trial_started", "trial_expired", "telemetry_optout",
    };

    private readonly string _installId;
    /// <summary>
    /// A new id for each service instance, sent with every payload alongside the install id.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString();
    private readonly string _version;
    private readonly Func<bool> _enabled;
    private readonly Func<string> _licenseState;
    private readonly Func<AppSettings> _settings;
    private readonly TelemetrySpool _spool;
    private readonly ITelemetryTransport _transport;
    private readonly Func<CytaNia.Platform.Diagnostics.DeviceProfileSnapshot> _deviceProfile;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _lifecycleGate = new();
    private Timer? _flushTimer;
    private Timer? _beatTimer;
    private CytaNia.Platform.Diagnostics.DeviceProfileSnapshot? _device;
    /// <summary>
    /// This source is replaced rather than reset on re-opt-in because a cancelled
    /// CancellationTokenSource cannot be reused; it is read and swapped under _lifecycleGate.
    /// </summary>
    private CancellationTokenSource _consentCancellation = new();
    /// <summary>
    /// _started, _disposed and _consentRevoked are 0/1 flags changed with Interlocked or Volatile,
    /// so they can be read without taking a lock.
    /// </summary>
    private int _started;
    private int _disposed;
    private int _consentRevoked;

    public TelemetryService(
        string installId,
        string version,
        Func<bool> enabled,
        Func<string> licenseState,
        Func<AppSettings> settings,
        TelemetrySpool spool,
        ITelemetryTransport transport,
        Func<CytaNia.Platform.Diagnostics.DeviceProfileSnapshot> deviceProfile)
    {
        _installId = installId;
        _version = version;
        _enabled = enabled;
        _licenseState = licenseState;
        _settings = settings;
        _spool = spool;
        _transport = transport;
        _deviceProfile = deviceProfile;
    }

    /// <summary>True once Start has been called.</summary>
    public bool IsStarted => Volatile.Read(ref _started) == 1;

    public void Start()
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        // Start is one-shot, and the exchange marks it started even when consent is off, so a
        // later ResumeAfterOptIn can still launch the workers.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        if (!ConsentAllowsCollection()) return;
        StartCollectionWorkers();
    }

    private void StartCollectionWorkers()
    {
        try
        {
            lock (_lifecycleGate)
            {
                // The check is repeated under the lock because Dispose or OptOutAsync may have run
                // since the caller checked; ??= keeps a repeated call from creating duplicate
                // timers.
                if (Volatile.Read(ref _disposed) == 1 || !ConsentAllowsCollection()) return;
                _device = SafeDeviceProfile();
                _flushTimer ??= new Timer(
                    _ => _ = RunSafelyAsync(() => FlushNowAsync()),
                    null,
                    FirstFlushDelay,
                    FlushCadence);
                _beatTimer ??= new Timer(
                    _ => _ = RunSafelyAsync(PostBeatAsync),
                    null,
                    HeartbeatCadence,
                    HeartbeatCadence);
            }
            // The hello is started outside the lock and not awaited, so Start returns immediately.
            _ = RunSafelyAsync(PostHelloAsync);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    public void Event(string type, object? payload = null)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        if (!ConsentAllowsCollection()) return;
        try
        {
            // Events stay in the spool until a flush posts them successfully and removes them.
            _spool.Enqueue(TelemetryEvent.Create(type, payload));
            if (ImmediateEvents.Contains(type))
                _ = RunSafelyAsync(() => FlushNowAsync());
        }
        catch (Exception)
        {
            // ignore
        }
    }

    public void TrackDictation(double audioSeconds, TimeSpan decodeTime, string? model, bool ok, bool? buffered = null)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        if (!ConsentAllowsCollection()) return;
        try
        {
            // Clamping keeps negative or huge durations inside int range before the cast; for
            // example, -5ms becomes 0.
            var decodeMs = (int)Math.Clamp(decodeTime.TotalMilliseconds, 0, int.MaxValue);
            _spool.Enqueue(TelemetryEvent.Dictation(audioSeconds, decodeMs, model, ok, buffered));
        }
        catch (Exception)
        {
            // ignore
        }
    }

    public Task FlushNowAsync(bool ignoreOptOut = false) =>
        FlushCoreAsync(ignoreOptOut, allowDuringShutdown: false, CancellationToken.None);

    private async Task FlushCoreAsync(
        bool ignoreOptOut,
        bool allowDuringShutdown,
        CancellationToken cancellationToken)
    {
        // This check happens before taking the gate, so a flush after opt-out or disposal returns
        // without waiting; the bye path passes allowDuringShutdown so it can flush after _disposed
        // is set.
        if (!ConsentAllowsCollection() ||
            (!allowDuringShutdown && Volatile.Read(ref _disposed) == 1)) return;
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Consent is checked again after the wait because OptOutAsync may have revoked it
            // while this flush was queued, and OptOutAsync clears the spool only while holding
            // this same gate.
            if (!ConsentAllowsCollection()) return;
            // A post carries at most 50 events; the rest wait for the next timer tick or the next
            // immediate event.
            var batch = _spool.ReadAll().Take(50).ToArray();
            if (batch.Length == 0) return;
            var payload = TelemetryPayloads.Events(_installId, _sessionId, batch.Select(item => item.Event).ToArray());
            // Events are removed by id only after the transport reports success, so a failed or
            // cancelled post leaves the batch for a retry, and events enqueued during the post are
            // untouched.
            if (await SafePostAsync("events", payload, cancellationToken, allowDuringShutdown)
                    .ConfigureAwait(false))
                _spool.Remove(batch.Select(item => item.Id));
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task PostHelloAsync()
    {
        if (!ConsentAllowsCollection()) return;
        AppSettings settings;
        try
        {
            settings = _settings();
        }
        catch (Exception)
        {
            settings = new(); // still send environment-only hello
        }
        var hello = TelemetryPayloads.Hello(_installId, _sessionId, _version, SafeLicenseState(), _device, settings);
        await SafePostAsync("hello", hello, _shutdown.Token).ConfigureAwait(false);
    }

    private async Task PostBeatAsync()
    {
        if (!ConsentAllowsCollection()) return;
        var beat = new TelemetryBeatPayload(_installId, _sessionId, _version, SafeLicenseState());
        await SafePostAsync("beat", beat, _shutdown.Token).ConfigureAwait(false);
    }

    private async Task PostByeAsync(CancellationToken cancellationToken)
    {
        if (!ConsentAllowsCollection()) return;
        await FlushCoreAsync(
                ignoreOptOut: false,
                allowDuringShutdown: true,
                cancellationToken)
            .ConfigureAwait(false);
        // The bye goes out after the final flush and uses the same caller token, which from
        // Dispose is a 1.5-second budget covering both.
        await SafePostAsync("bye", new TelemetryByePayload(_installId, _sessionId), cancellationToken, true)
            .ConfigureAwait(false);
    }

    private async Task<bool> SafePostAsync(
        string route,
        object payload,
        CancellationToken cancellationToken,
        bool allowDuringShutdown = false)
    {
        if (!ConsentAllowsCollection() ||
            (!allowDuringShutdown && Volatile.Read(ref _disposed) == 1)) return false;
        CancellationToken consentCancellation;
        // The current consent token is read under the lock because ResumeAfterOptIn may swap the
        // source at the same time.
        lock (_lifecycleGate) consentCancellation = _consentCancellation.Token;
        // The linked token cancels both the gate wait and the post when the caller's token,
        // opt-out, or shutdown fires, whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, consentCancellation, _shutdown.Token);
        try
        {
            await _sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // The check is repeated after acquiring _sendGate because consent or disposal may
                // have changed while this send was queued.
                if (!ConsentAllowsCollection() ||
                    (!allowDuringShutdown && Volatile.Read(ref _disposed) == 1)) return false;
                return await _transport.PostAsync(route, payload, linked.Token).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception)
        {
            // Cancellation and transport exceptions both become false, which FlushCoreAsync treats
            // as a reason to keep the batch.
            return false;
        }
    }

    private async Task RunSafelyAsync(Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception)
        {
            // ignore
        }
    }

    private bool SafeEnabled()
    {
        try { return _enabled(); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A throwing enabled callback counts as disabled, so collection stops rather than failing.
    /// </summary>
    private bool ConsentAllowsCollection() =>
        Volatile.Read(ref _consentRevoked) == 0 && SafeEnabled();

    /// <summary>
    /// Withdraw consent before any state IO. The revoked gate is atomic, so a send
    /// already inside the transport fails fast; its cancellation then prevents any
    /// queued send from starting; spool deletion waits behind an in-flight flush.
    /// </summary>
    public async Task OptOutAsync()
    {
        // Setting the flag first makes every later consent check fail before the timers stop or
        // the tokens are cancelled.
        Volatile.Write(ref _consentRevoked, 1);
        lock (_lifecycleGate)
        {
            _flushTimer?.Dispose();
            _beatTimer?.Dispose();
            _flushTimer = null;
            _beatTimer = null;
            var consentCancellation = _consentCancellation;
            try { consentCancellation.Cancel(); } catch (Exception) { /* ignore */ }
        }
        try
        {
            // defensive post-cancellation drain before the spool operation
            await _sendGate.WaitAsync().ConfigureAwait(false);
            _sendGate.Release();
        }
        catch (Exception)
        {
            // ignore
        }
        try
        {
            // Taking _flushGate makes a flush that already holds it finish before the spool is
            // cleared.
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try { _spool.Clear(); }
            finally { _flushGate.Release(); }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// Start the consent-gated lifecycle after a revocation.
    /// </summary>
    public void ResumeAfterOptIn()
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        CancellationTokenSource oldCancellation;
        lock (_lifecycleGate)
        {
            oldCancellation = _consentCancellation;
            _consentCancellation = new CancellationTokenSource();
            // The flag is cleared inside the same lock as the swap, so a send that passes the
            // consent check and then reads the token gets the fresh source.
            Volatile.Write(ref _consentRevoked, 0);
        }
        try { oldCancellation.Dispose(); } catch (Exception) { /* ignore */ }
        // Workers restart only if Start already ran; otherwise a later Start launches them. The
        // timers were nulled by opt-out, so new ones are created.
        if (Volatile.Read(ref _started) == 1 && SafeEnabled())
            StartCollectionWorkers();
    }

    private string SafeLicenseState()
    {
        try { return _licenseState(); }
        catch (Exception) { return "unknown"; }
    }

    private CytaNia.Platform.Diagnostics.DeviceProfileSnapshot? SafeDeviceProfile()
    {
        try { return _deviceProfile(); }
        catch (Exception) { return null; }
    }

    public void Dispose()
    {
        // Only the first Dispose runs the shutdown, and the flag stops new events, flushes and
        // ordinary sends while the bye path still gets through.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        lock (_lifecycleGate)
        {
            _flushTimer?.Dispose();
            _beatTimer?.Dispose();
            _flushTimer = null;
            _beatTimer = null;
        }
        // The final flush and bye share this 1.5-second token, and the wait below gives up after 2
        // seconds, so Dispose blocks for about 2 seconds at most.
        using var finalSend = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        try
        {
            // No lifecycle timer can start after this first transition.
            RunSafelyAsync(() => PostByeAsync(finalSend.Token)).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
            // ignore
        }
        // Cancelling _shutdown after the bye aborts any hello or heartbeat still in flight before
        // the sources are disposed.
        _shutdown.Cancel();
        try { _consentCancellation.Cancel(); } catch (Exception) { /* ignore */ }
        _consentCancellation.Dispose();
        _shutdown.Dispose();
    }
}
