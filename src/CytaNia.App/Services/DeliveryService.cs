/*
 * Delivers dictated text to one captured focus target and keeps any text the target has not
 * accepted recoverable. DeliveryService hands out a DeliverySession per target, and each session
 * shares the service's port, own-app sink registry and optional recovery journal. A session joins
 * any unsent backlog with the new text. The app's own windows receive that payload through a
 * registered sink. For other windows, validity, elevation and focus checks run before a clipboard
 * write and paste. Each refusal goes through PreserveLocked, which keeps the payload as backlog,
 * saves it to the journal, puts it on the clipboard and returns a receipt with a user-facing
 * message.
 */
using System.Windows.Threading;
using CytaNia.Platform.Text;

namespace CytaNia.App.Services;

/// <summary>
/// Windows text-delivery adapter. The closure pipeline captures its target in a
/// <see cref="DeliverySession"/>; the service itself contains no shared backlog
/// and therefore cannot route an earlier Enter to a later run.
/// </summary>
public sealed class DeliveryService
{
    private readonly ITextDeliveryPort _port;
    private readonly PendingDeliveryJournal? _recoveryJournal;
    /// <summary>
    /// Every session this service begins receives this same registry, so a sink registered once is
    /// visible to all of them.
    /// </summary>
    public OwnAppSinkRegistry OwnAppSinks { get; } = new();

    public DeliveryService(Func<nint>? clipboardOwner = null, ITextDeliveryPort? port = null, PendingDeliveryJournal? recoveryJournal = null)
    {
        // Without an injected port, the Windows implementation is built with the optional
        // clipboard-owner callback.
        _port = port ?? new WindowsTextDeliveryPort(clipboardOwner);
        _recoveryJournal = recoveryJournal;
    }

    public DeliverySession BeginSession(FocusTarget target) =>
        new(target, _port, OwnAppSinks, _recoveryJournal);

    /// <summary>Puts recovered text back on the clipboard.</summary>
    public bool CopyForRecovery(string text)
    {
        // Only the success flag is returned; the failure reason and native error in the result are
        // discarded.
        return _port.TrySetClipboardText(text, true).Succeeded;
    }

    /// <summary>
    /// Reads the journal on each access; with no journal configured the list is always empty.
    /// </summary>
    public IReadOnlyList<PendingDeliveryItem> PendingDeliveries =>
        _recoveryJournal?.ReadAll() ?? Array.Empty<PendingDeliveryItem>();

    /// <summary>
    /// With no journal there is nothing to dismiss, so dismissal reports success.
    /// </summary>
    public bool DismissPendingDelivery(string id) => _recoveryJournal?.TryRemove(id) ?? true;
}

/// <summary>
/// One immutable capture plus one strict, case-sensitive backlog. Every caller
/// that writes through this session is serialized by the same lock as TryErase.
/// </summary>
public sealed class DeliverySession
{
    private readonly FocusTarget _target;
    private readonly ITextDeliveryPort _port;
    private readonly OwnAppSinkRegistry _ownAppSinks;
    private readonly PendingDeliveryJournal? _recoveryJournal;
    /// <summary>
    /// Fixed for the session, so every journal upsert and removal addresses one entry, overwritten
    /// as pending text changes and removed once delivery succeeds.
    /// </summary>
    private readonly string _recoveryId = Guid.NewGuid().ToString("N");
    private readonly object _gate = new();
    /// <summary>
    /// Text the target has not yet accepted. While non-empty, the next Deliver or TryFlush resends
    /// it ahead of the new text, and TryErase refuses.
    /// </summary>
    private string _backlog = string.Empty;
    /// <summary>
    /// Accumulates every payload pasted into a terminal in this session and is never cleared, so
    /// later recovery entries are prefixed with it.
    /// </summary>
    private string _terminalSafetyText = string.Empty;

    public DeliverySession(FocusTarget target, ITextDeliveryPort port, OwnAppSinkRegistry ownAppSinks, PendingDeliveryJournal? recoveryJournal = null)
    {
        _target = target;
        _port = port;
        _ownAppSinks = ownAppSinks;
        _recoveryJournal = recoveryJournal;
    }

    public string PendingText { get { lock (_gate) return _backlog; } }

    public DeliveryReceipt Deliver(string text)
    {
        // Null counts as empty, so Deliver(null) behaves exactly like TryFlush.
        lock (_gate) return DeliverLocked(text ?? string.Empty);
    }

    public DeliveryReceipt TryFlush()
    {
        // Retries only the backlog; with nothing pending it returns NoText and touches neither
        // port nor journal.
        lock (_gate) return DeliverLocked(string.Empty);
    }

    /// <summary>
    /// Presses exactly that many backspaces to undo one known CytaNia insert. A failed focus
    /// proof leaves the caller to copy its recovery buffer; it never presses
    /// backspace in whatever comment, terminal, or editor happens to be focused.
    /// </summary>
    public bool TryErase(int characterCount)
    {
        // The conditions short-circuit left to right, so the port's erase runs only when nothing
        // is pending, the count is positive and the target passes the validity, elevation and
        // focus checks; a pending backlog of "abc" makes TryErase(5) return false without any key
        // press.
        lock (_gate) return _backlog.Length == 0 && characterCount > 0 &&
                            _port.IsTargetValid(_target) && !_port.IsBlockedByElevation(_target) &&
                            _port.HasStableFocus(_target) && _port.TryErase(_target, characterCount);
    }

    private DeliveryReceipt DeliverLocked(string newText)
    {
        if (_backlog.Length == 0 && newText.Length == 0)
        {
            return new DeliveryReceipt(DeliveryStatus.NoText, string.Empty);
        }

        // The whole backlog is resent with the new text: backlog "Hello " plus "world" delivers
        // "Hello world" as one payload, so no earlier fragment is dropped or reordered.
        var payload = _backlog + newText;
        // CytaNia's own fields are written directly through their registered sinks, never
        // through the clipboard or a key gesture.
        if (_target.Class == TargetClass.OwnApp)
        {
            var ownAppResult = _ownAppSinks.TryInsertDetailed(_target.Hwnd, payload);
            if (ownAppResult == OwnAppInsertResult.Inserted)
            {
                _backlog = string.Empty;
                _recoveryJournal?.TryRemove(_recoveryId);
                Trace("own-app", DeliveryStatus.InsertedVerified, payload.Length);
                return new DeliveryReceipt(DeliveryStatus.InsertedVerified, payload);
            }

            // Busy and Unavailable share the second message; only NotRegistered says the field is
            // gone.
            return PreserveLocked(payload, DeliveryStatus.BlockedOnClipboard,
                ownAppResult == OwnAppInsertResult.NotRegistered
                    ? "That CytaNia field is no longer available. Your dictated text is on the clipboard."
                    : "CytaNia is closing or the field is busy. Your dictated text is on the clipboard.");
        }

        // Validity comes before the elevation and focus checks because a closed window cannot be
        // queried for either.
        if (!_port.IsTargetValid(_target))
        {
            return PreserveLocked(payload, DeliveryStatus.BlockedOnClipboard,
                "The original window closed. Your dictated text is on the clipboard.");
        }

        if (_port.IsBlockedByElevation(_target))
        {
            return PreserveLocked(payload, DeliveryStatus.BlockedOnClipboard,
                "That app is running as administrator. Your dictated text is on the clipboard; run CytaNia as administrator too, or paste it manually.");
        }

        if (!_port.HasStableFocus(_target))
        {
            // Unlike the two cases above, lost focus is reported as BufferedOnClipboard, since
            // returning to the original field lets a later flush complete.
            return PreserveLocked(payload, DeliveryStatus.BufferedOnClipboard,
                $"Text is waiting for {_target.FriendlyAppName}. Return to the original field, or press Ctrl+V—the full pending text is on your clipboard.");
        }

        var clipboard = _port.TrySetClipboardText(payload, preserveFormatsWhenLikely: true);
        if (clipboard.Succeeded)
        {
            if (_port.TryPaste(_target))
            {
                _backlog = string.Empty;
                // The backlog is cleared before the terminal branch, so a later flush does not
                // paste this payload again.
                if (_target.Class == TargetClass.Terminal)
                {
                    // A terminal never exposes an authoritative inserted-text
                    // range. After we deliberately leave its clipboard containing
                    // the text, retain one exact local copy.
                    _terminalSafetyText += payload;
                    // Upserts the whole accumulated terminal text, not just this payload; after
                    // pastes "ls " and "-la" the entry holds "ls -la".
                    var safetySaved = _recoveryJournal?.TryUpsert(
                        _recoveryId,
                        _target.FriendlyAppName,
                        _terminalSafetyText,
                        pasteWasDispatched: true) ?? false;
                    Trace(safetySaved ? "clipboard-paste-safety-saved" : "clipboard-paste-clipboard-only",
                        DeliveryStatus.PasteDispatched, payload.Length);
                    return new DeliveryReceipt(DeliveryStatus.PasteDispatched, payload,
                        safetySaved
                            ? "The terminal paste shortcut was sent. Because Windows cannot confirm what the terminal inserted, CytaNia kept a local safety copy."
                            : "The terminal paste shortcut was sent. Windows cannot confirm what the terminal inserted, and the local recovery journal was unavailable; the exact text remains on your clipboard.");
                }
                // A dispatched paste into a non-terminal target ends this session's recovery need,
                // so its journal entry is removed.
                _recoveryJournal?.TryRemove(_recoveryId);
                Trace("clipboard-paste", DeliveryStatus.PasteDispatched, payload.Length);
                return new DeliveryReceipt(DeliveryStatus.PasteDispatched, payload);
            }

            // Paste was refused after the clipboard write succeeded: the payload stays as backlog
            // for the next retry, and the journal copy also carries any earlier terminal text via
            // RecoveryText.
            _backlog = payload;
            var manualSafetySaved = _recoveryJournal?.TryUpsert(
                _recoveryId, _target.FriendlyAppName, RecoveryText(payload), pasteWasDispatched: false) ?? false;
            Trace("clipboard-manual-recovery", DeliveryStatus.BufferedOnClipboard, payload.Length);
            return new DeliveryReceipt(DeliveryStatus.BufferedOnClipboard, payload,
                manualSafetySaved
                    ? "Windows did not accept the paste shortcut. Your complete text is on the clipboard and saved in CytaNia recovery—press Shift+Insert or Ctrl+V in the original field."
                    : "Windows did not accept the paste shortcut. Your complete text is on the clipboard—press Shift+Insert or Ctrl+V in the original field.");
        }

        // The clipboard write has just failed, so PreserveLocked is told not to try it again.
        var failed = PreserveLocked(payload, DeliveryStatus.Failed,
            "Windows would not accept the text.", attemptClipboard: false);
        // Logs the clipboard failure kind and native error code, never the text itself.
        Trace($"clipboard-failed:{clipboard.Failure}:win32={clipboard.NativeError}", failed.Status, payload.Length);
        return failed;
    }

    private DeliveryReceipt PreserveLocked(string payload, DeliveryStatus status, string message, bool attemptClipboard = true)
    {
        // Every preserve path keeps the full payload as backlog and saves it to the journal with
        // pasteWasDispatched false, whatever the clipboard outcome.
        _backlog = payload;
        var recoveryText = RecoveryText(payload);
        var safetySaved = _recoveryJournal?.TryUpsert(_recoveryId, _target.FriendlyAppName, recoveryText, false) ?? false;
        var clipboard = attemptClipboard
            ? _port.TrySetClipboardText(payload, preserveFormatsWhenLikely: true)
            : ClipboardWriteResult.Failed(ClipboardWriteFailure.WindowsRefused, 0, 0);
        // A clipboard failure turns a Blocked or Buffered status into Failed and replaces the
        // caller's message, because that message claims the text is on the clipboard.
        if (!clipboard.Succeeded && status != DeliveryStatus.Failed)
        {
            status = DeliveryStatus.Failed;
            message = safetySaved
                ? "Windows is holding the clipboard busy. Your text is saved in CytaNia recovery."
                : "Windows is holding the clipboard busy. Keep CytaNia open and try again; it could not write the recovery file.";
        }
        else if (!clipboard.Succeeded && !safetySaved)
        {
            // Reached only when the caller already passed Failed and the journal write also
            // failed, so no copy of the text exists outside memory.
            message = "Windows would not accept the text, and CytaNia could not write the recovery file. Keep the app open and try again.";
        }
        else if (safetySaved)
        {
            // Also reached on the caller's Failed path when the journal save succeeded, so
            // "Windows would not accept the text." gains the recovery note.
            message = message.TrimEnd() + " It is also saved in CytaNia recovery.";
        }

        Trace("preserve", status, payload.Length);
        return new DeliveryReceipt(status, payload, message);
    }

    /// <summary>
    /// With earlier terminal pastes "cd " and pending "src", the recovery text is "cd src".
    /// </summary>
    private string RecoveryText(string pendingPayload) => _terminalSafetyText.Length == 0
        ? pendingPayload
        : _terminalSafetyText + pendingPayload;

    private void Trace(string route, DeliveryStatus status, int characterCount) =>
        FileLog.Info($"delivery process={SafeProcessName(_target.ProcessName)} class={_target.Class} " +
                     $"route={route} status={status} chars={characterCount}");

    private static string SafeProcessName(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return "unknown";
        // Keeps letters, digits, '-', '.' and '_', capped at 80 characters: "my app (x64).exe"
        // becomes "myappx64.exe". A non-blank name made only of other characters yields an empty
        // string, not "unknown".
        return new string(processName.Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_').Take(80).ToArray());
    }
}

/// <summary>UI-thread registration. The posted operation accesses WPF controls.</summary>
public sealed class OwnAppSinkRegistry
{
    private readonly object _gate = new();
    /// <summary>
    /// One sink per window handle; a later registration for the same handle replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<nint, Entry> _sinks = [];

    /// <param name="dispatcher">UI dispatcher that owns the WPF sink. Delivery runs on the pipeline worker.</param>
    public IDisposable Register(nint hwnd, Func<string, bool> sink, Dispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (hwnd == 0) throw new ArgumentException("A real window handle is required.", nameof(hwnd));
        // The token ties each registration to its entry, so disposing a replaced registration
        // cannot remove its successor.
        var token = Guid.NewGuid();
        lock (_gate) _sinks[hwnd] = new Entry(token, sink, dispatcher);
        return new Registration(this, hwnd, token);
    }

    public bool TryInsert(nint hwnd, string text) => TryInsertDetailed(hwnd, text) == OwnAppInsertResult.Inserted;

    public OwnAppInsertResult TryInsertDetailed(nint hwnd, string text)
    {
        Entry? entry;
        // Only the lookup is locked. The sink runs outside the lock, so a slow UI thread never
        // blocks registration or other lookups.
        lock (_gate) _sinks.TryGetValue(hwnd, out entry);
        if (entry is null) return OwnAppInsertResult.NotRegistered;
        try
        {
            // With no dispatcher, or when already on the UI thread, the sink is called directly; a
            // posted wait here would deadlock on the calling thread itself.
            if (entry.Dispatcher is null || entry.Dispatcher.CheckAccess())
                return entry.Sink(text) ? OwnAppInsertResult.Inserted : OwnAppInsertResult.Busy;

            // A dispatcher that is shutting down would never run the operation, so the insert is
            // refused instead of waiting.
            if (entry.Dispatcher.HasShutdownStarted || entry.Dispatcher.HasShutdownFinished)
                return OwnAppInsertResult.Unavailable;

            // Send is the highest dispatcher priority, so the insert runs ahead of queued UI work.
            var operation = entry.Dispatcher.InvokeAsync(() => entry.Sink(text), DispatcherPriority.Send);
            // The worker waits at most 250 ms for the UI thread, then abandons the insert and
            // reports Unavailable. An insert the UI thread has already begun cannot be aborted, so
            // its result is awaited instead.
            if (!operation.Task.Wait(TimeSpan.FromMilliseconds(250)) && operation.Abort())
            {
                return OwnAppInsertResult.Unavailable;
            }

            // Reached when the insert finished in time or Abort failed because it had already
            // started; this blocks until the sink returns, and any exception it threw is rethrown
            // here and caught below.
            return operation.Task.GetAwaiter().GetResult()
                ? OwnAppInsertResult.Inserted
                : OwnAppInsertResult.Busy;
        }
        catch (Exception ex)
        {
            FileLog.Error("own-app text sink failed", ex);
            return OwnAppInsertResult.Unavailable;
        }
    }

    private void Unregister(nint hwnd, Guid token)
    {
        lock (_gate)
        {
            // Removes the entry only if it still carries this registration's token.
            if (_sinks.TryGetValue(hwnd, out var entry) && entry.Token == token) _sinks.Remove(hwnd);
        }
    }

    private sealed record Entry(Guid Token, Func<string, bool> Sink, Dispatcher? Dispatcher);

    private sealed class Registration(OwnAppSinkRegistry owner, nint hwnd, Guid token) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Interlocked.Exchange makes Unregister run at most once even when Dispose is called
            // repeatedly or concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Unregister(hwnd, token);
        }
    }
}
