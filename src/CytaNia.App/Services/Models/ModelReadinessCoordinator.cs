/*
 * Runs one model-readiness operation at a time: it checks the bundled VAD model, looks up the
 * manifest entry for the chosen tier, and either reuses a verified file or downloads and
 * re-verifies it, publishing each step as an immutable snapshot. EnsureReadyAsync starts or joins
 * an operation and returns a task that settles with a snapshot, failures included, rather than by
 * faulting. A new tier, Cancel or Dispose supersedes the running operation. Every publish is
 * checked under _gate against the active operation and its revision, so a superseded run cannot
 * overwrite Current.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CytaNia.Core.Settings;
using CytaNia.Engine.Models;

namespace CytaNia.App.Services.Models
{
    /// <summary>Immutable model-readiness state.</summary>
    public sealed record ModelReadinessSnapshot(
        ModelReadinessPhase Phase,
        ModelTier Tier,
        string? FileName,
        long BytesDone,
        long BytesTotal,
        double BytesPerSecond,
        TimeSpan? Eta,
        string Message,
        bool CanRetry,
        bool CanCancel);

    /// <summary>
    /// Coordinates model installation without reporting incomplete work as ready.
    /// </summary>
    public sealed class ModelReadinessCoordinator : IDisposable
    {
        /// <summary>
        /// Guards _active, _operationRevision, _disposed and _current; Changed is also raised while
        /// it is held.
        /// </summary>
        private readonly object _gate = new();
        private readonly IModelRepository _repository;
        /// <summary>
        /// The operation whose snapshots may reach Current; null when idle, cancelled or disposed.
        /// </summary>
        private ActiveOperation? _active;
        /// <summary>
        /// Bumped for each new operation and by Cancel and Dispose; IsActiveLocked compares it with
        /// the revision captured in ActiveOperation.
        /// </summary>
        private long _operationRevision;
        private bool _disposed;
        private ModelReadinessSnapshot _current;

        public ModelReadinessCoordinator(IModelRepository repository)
        {
            ArgumentNullException.ThrowIfNull(repository);
            _repository = repository;
            // Current starts as NotStarted for MediumEN until an operation publishes or Cancel
            // replaces it.
            _current = Initial(ModelTier.MediumEN);
        }

        /// <summary>The latest readiness state.</summary>
        public ModelReadinessSnapshot Current
        {
            get { lock (_gate) return _current; }
        }

        /// <summary>May be raised on a worker thread; consumers must marshal to the UI.</summary>
        public event Action<ModelReadinessSnapshot>? Changed;

        /// <summary>
        /// Ensures the selected model and bundled VAD model are verified and ready.
        /// </summary>
        /// <param name="tier">Selected model tier.</param>
        /// <param name="cancellationToken">Cancels the host operation.</param>
        public Task<ModelReadinessSnapshot> EnsureReadyAsync(
            ModelTier tier,
            CancellationToken cancellationToken = default)
        {
            ActiveOperation operation;
            ActiveOperation? previous;

            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                // A call for the tier already in progress joins it: the caller gets the same task,
                // and its cancellationToken is not linked to the running operation.
                if (_active is { Task: { IsCompleted: false } activeTask } active &&
                    active.Tier == tier)
                {
                    return activeTask;
                }

                // A ready model for the same tier completes at once without touching the
                // repository; any other tier or phase starts a new operation.
                if (_current.Phase == ModelReadinessPhase.Ready && _current.Tier == tier)
                {
                    return Task.FromResult(_current);
                }

                previous = _active;
                // The linked source fires when either the caller's token is cancelled or the
                // coordinator cancels the operation itself.
                operation = new ActiveOperation(
                    ++_operationRevision,
                    tier,
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
                _active = operation;
            }

            // Cancelling outside the lock keeps token callbacks from running while _gate is held;
            // the previous operation's task then settles as Cancelled without changing Current.
            TryCancel(previous);
            // The task is discarded because callers get results only through operation.Completion,
            // set at the end of ExecuteAsync.
            _ = ExecuteAsync(operation);
            return operation.Task;
        }

        /// <summary>Retries the current tier after cancellation or failure.</summary>
        public Task<ModelReadinessSnapshot> RetryAsync(
            CancellationToken cancellationToken = default) =>
            EnsureReadyAsync(Current.Tier, cancellationToken);

        /// <summary>
        /// Supersedes an active download.
        /// </summary>
        public void Cancel()
        {
            ActiveOperation? active;
            lock (_gate)
            {
                // Does nothing when disposed or idle, or when the operation in _active has already
                // completed.
                if (_disposed || _active is not { Task.IsCompleted: false } instance)
                {
                    return;
                }

                active = instance;
                // Clearing _active and bumping the revision first makes every later Publish from
                // that operation return Cancelled, so the Cancelled snapshot set here is not
                // overwritten by it.
                _active = null;
                _operationRevision++;
                SetCurrentLocked(Cancelled(active.Tier));
            }

            TryCancel(active);
        }

        private async Task ExecuteAsync(ActiveOperation operation)
        {
            ModelReadinessSnapshot result;
            try
            {
                result = await RunAsync(operation).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Reached only if something escapes RunAsync's own handlers; Publish still drops
                // the snapshot when the operation was superseded.
                result = Publish(operation, Failed(operation.Tier, FriendlyFailure(exception)));
            }
            finally
            {
                // Complete runs before TrySetResult, so by the time a caller sees the result this
                // operation no longer occupies _active and its token source is disposed.
                Complete(operation);
            }

            operation.Completion.TrySetResult(result);
        }

        private async Task<ModelReadinessSnapshot> RunAsync(ActiveOperation operation)
        {
            ModelTier tier = operation.Tier;
            CancellationToken token = operation.Cancellation.Token;

            try
            {
                // ThrowIfInactive runs between steps so a superseded or cancelled operation stops
                // at the next boundary instead of running on.
                ThrowIfInactive(operation);
                Publish(operation, new ModelReadinessSnapshot(
                    ModelReadinessPhase.Checking,
                    tier,
                    FileName: null,
                    BytesDone: 0,
                    BytesTotal: 0,
                    BytesPerSecond: 0,
                    Eta: null,
                    Message: "Checking the voice model…",
                    CanRetry: false,
                    CanCancel: true));

                ThrowIfInactive(operation);
                // The VAD check is synchronous and comes before any network work; a false result
                // becomes a retryable Failed state, not an exception.
                if (!_repository.EnsureVadModel())
                {
                    return Publish(operation, Failed(
                        tier,
                        "A required listening component is missing or damaged. " +
                        "Reinstall CytaNia, then choose Retry."));
                }

                ThrowIfInactive(operation);
                ModelManifestEntry? entry = await _repository.GetManifestEntryAsync(
                    tier,
                    token).ConfigureAwait(false);

                ThrowIfInactive(operation);
                // A null entry means the tier is not in the manifest; it settles as Unavailable,
                // which still allows Retry.
                if (entry is null)
                {
                    return Publish(operation, new ModelReadinessSnapshot(
                        ModelReadinessPhase.Unavailable,
                        tier,
                        FileName: null,
                        BytesDone: 0,
                        BytesTotal: 0,
                        BytesPerSecond: 0,
                        Eta: null,
                        Message: "That voice model is not published right now. " +
                            "Choose Retry or select another model.",
                        CanRetry: true,
                        CanCancel: false));
                }

                // A file already present that passes verification is reported Ready without
                // downloading.
                if (await _repository.IsVerifiedAsync(entry, token).ConfigureAwait(false))
                {
                    ThrowIfInactive(operation);
                    return Publish(operation, Ready(tier, entry.FileName));
                }

                ThrowIfInactive(operation);
                // Unlike Progress<T>, InlineProgress calls Publish synchronously on whatever
                // thread DownloadAsync reports from, so Changed may fire there, and Publish drops
                // reports that arrive after supersession.
                IProgress<DownloadProgress> progress = new InlineProgress<DownloadProgress>(update =>
                    Publish(operation, new ModelReadinessSnapshot(
                        ModelReadinessPhase.Downloading,
                        tier,
                        update.FileName,
                        update.BytesDone,
                        update.BytesTotal,
                        update.BytesPerSecond,
                        update.Eta,
                        DownloadMessage(update),
                        CanRetry: false,
                        CanCancel: true)));

                // This first Downloading snapshot uses the manifest size as BytesTotal before any
                // progress report arrives.
                Publish(operation, new ModelReadinessSnapshot(
                    ModelReadinessPhase.Downloading,
                    tier,
                    entry.FileName,
                    BytesDone: 0,
                    entry.SizeBytes,
                    BytesPerSecond: 0,
                    Eta: null,
                    Message: "Downloading the voice model — you can keep exploring CytaNia.",
                    CanRetry: false,
                    CanCancel: true));

                await _repository.DownloadAsync(entry, progress, token)
                    .ConfigureAwait(false);

                ThrowIfInactive(operation);
                // Verifying reports the full size as done; for example, a SizeBytes of 1,500,000
                // gives BytesDone and BytesTotal both 1,500,000.
                Publish(operation, new ModelReadinessSnapshot(
                    ModelReadinessPhase.Verifying,
                    tier,
                    entry.FileName,
                    entry.SizeBytes,
                    entry.SizeBytes,
                    BytesPerSecond: 0,
                    Eta: null,
                    Message: "Checking the downloaded model…",
                    CanRetry: false,
                    CanCancel: false));

                // The downloaded file is verified again, and a false result becomes Failed rather
                // than Ready.
                bool ready = await _repository.IsVerifiedAsync(entry, token)
                    .ConfigureAwait(false);

                ThrowIfInactive(operation);
                return ready
                    ? Publish(operation, Ready(tier, entry.FileName))
                    : Publish(operation, Failed(
                        tier,
                        "The downloaded model did not pass its integrity check. Choose Retry."));
            }
            catch (OperationCanceledException)
            {
                // Covers both token cancellation and the superseded case thrown by
                // ThrowIfInactive; Publish records it only while this operation is still active.
                return Publish(operation, Cancelled(tier));
            }
            catch (Exception exception)
            {
                // A failure after cancellation was requested settles as Cancelled, which Publish
                // accepts, so Current does not stay on the last progress state.
                return Publish(operation, operation.Cancellation.IsCancellationRequested
                    ? Cancelled(tier)
                    : Failed(tier, FriendlyFailure(exception)));
            }
        }

        private ModelReadinessSnapshot Publish(
            ActiveOperation operation,
            ModelReadinessSnapshot snapshot)
        {
            lock (_gate)
            {
                // Rejects a snapshot in two cases: the operation is no longer active, or
                // cancellation was requested and the snapshot is anything other than Cancelled.
                // The caller then gets a fresh Cancelled snapshot while Current keeps its value.
                if (!IsActiveLocked(operation) ||
                    (operation.Cancellation.IsCancellationRequested &&
                     snapshot.Phase != ModelReadinessPhase.Cancelled))
                {
                    return Cancelled(operation.Tier);
                }

                SetCurrentLocked(snapshot);
                return snapshot;
            }
        }

        private void SetCurrentLocked(ModelReadinessSnapshot snapshot)
        {
            // Changed is raised under _gate, so handlers see snapshots in the order they become
            // Current; a handler that blocks holds up every other user of _gate.
            _current = snapshot;
            try
            {
                Changed?.Invoke(snapshot);
            }
            catch
            {
                // Presentation code must not prevent the operation from settling.
            }
        }

        private void ThrowIfInactive(ActiveOperation operation)
        {
            // The token check needs no lock; the lock is taken only to compare against the active
            // operation.
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                if (!IsActiveLocked(operation))
                {
                    throw new OperationCanceledException(
                        "The model-readiness operation was superseded.",
                        operation.Cancellation.Token);
                }
            }
        }

        /// <summary>
        /// Identity and revision must both match, and disposal alone makes every operation
        /// inactive.
        /// </summary>
        private bool IsActiveLocked(ActiveOperation operation) =>
            !_disposed &&
            ReferenceEquals(_active, operation) &&
            _operationRevision == operation.Revision;

        private void Complete(ActiveOperation operation)
        {
            lock (_gate)
            {
                // Clears _active only if no newer operation has replaced this one.
                if (ReferenceEquals(_active, operation))
                {
                    _active = null;
                }
            }

            // Disposing the linked source also unregisters it from the caller's token.
            operation.Cancellation.Dispose();
        }

        private static void TryCancel(ActiveOperation? operation)
        {
            if (operation is null)
            {
                return;
            }

            // The source may already have been disposed by Complete, which raises
            // ObjectDisposedException; AggregateException comes from token callbacks that throw
            // during Cancel.
            try
            {
                operation.Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
            }
        }

        private static ModelReadinessSnapshot Initial(ModelTier tier) => new(
            ModelReadinessPhase.NotStarted,
            tier,
            FileName: null,
            BytesDone: 0,
            BytesTotal: 0,
            BytesPerSecond: 0,
            Eta: null,
            Message: "Voice model setup has not started.",
            CanRetry: false,
            CanCancel: false);

        /// <summary>
        /// Ready is the only factory here that sets Eta to TimeSpan.Zero; the others leave it null.
        /// </summary>
        private static ModelReadinessSnapshot Ready(
            ModelTier tier,
            string fileName) => new(
                ModelReadinessPhase.Ready,
                tier,
                fileName,
                BytesDone: 0,
                BytesTotal: 0,
                BytesPerSecond: 0,
                Eta: TimeSpan.Zero,
                Message: "Ready to dictate.",
                CanRetry: false,
                CanCancel: false);

        /// <summary>
        /// Failed and Cancelled both offer Retry but not Cancel, and both drop FileName and the
        /// byte counts.
        /// </summary>
        private static ModelReadinessSnapshot Failed(
            ModelTier tier,
            string message) => new(
                ModelReadinessPhase.Failed,
                tier,
                FileName: null,
                BytesDone: 0,
                BytesTotal: 0,
                BytesPerSecond: 0,
                Eta: null,
                Message: message,
                CanRetry: true,
                CanCancel: false);

        private static ModelReadinessSnapshot Cancelled(ModelTier tier) => new(
            ModelReadinessPhase.Cancelled,
            tier,
            FileName: null,
            BytesDone: 0,
            BytesTotal: 0,
            BytesPerSecond: 0,
            Eta: null,
            Message: "Download paused. Choose Retry whenever you are ready.",
            CanRetry: true,
            CanCancel: false);

        private static string DownloadMessage(DownloadProgress progress)
        {
            // Percent is clamped, so a report of 104.2 shows 100%; the remaining-time suffix
            // appears only when the ETA exceeds one second.
            double percent = Math.Clamp(progress.Percent, 0, 100);
            return progress.Eta is { } eta && eta.TotalSeconds > 1
                ? $"Downloading voice model — {percent:F0}% · about {FormatEta(eta)} remaining"
                : $"Downloading voice model — {percent:F0}%";
        }

        /// <summary>
        /// Rounds up: 90 seconds is 1.5 minutes and shows 2 min, while 59.5 seconds stays under a
        /// minute and shows 60 sec.
        /// </summary>
        private static string FormatEta(TimeSpan eta) => eta.TotalMinutes >= 1
            ? $"{Math.Ceiling(eta.TotalMinutes):F0} min"
            : $"{Math.Ceiling(eta.TotalSeconds):F0} sec";

        /// <summary>
        /// Repository and I/O exceptions pass their own message through; network failures and
        /// everything else get fixed text.
        /// </summary>
        private static string FriendlyFailure(Exception exception) => exception switch
        {
            ModelUnavailableException ex => ex.Message,
            ModelIntegrityException ex => ex.Message,
            IOException ex => ex.Message,
            HttpRequestException => "The model service could not be reached. " +
                "Check your connection and choose Retry.",
            _ => "CytaNia could not prepare that voice model. Choose Retry; " +
                "your partial download is safe.",
        };

        public void Dispose()
        {
            ActiveOperation? active;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // After this, EnsureReadyAsync throws ObjectDisposedException and Cancel returns
                // quietly; the revision bump makes the running operation's remaining publishes
                // return Cancelled without touching Current.
                _disposed = true;
                active = _active;
                _active = null;
                _operationRevision++;
            }

            // The source itself is disposed by Complete when the running operation unwinds.
            TryCancel(active);
        }

        private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
        {
            public void Report(T value) => report(value);
        }

        /// <summary>
        /// Holds one run's revision and tier, its cancellation source and the completion source
        /// that callers await.
        /// </summary>
        private sealed class ActiveOperation(
            long revision,
            ModelTier tier,
            CancellationTokenSource cancellation)
        {
            public long Revision { get; } = revision;
            public ModelTier Tier { get; } = tier;
            public CancellationTokenSource Cancellation { get; } = cancellation;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting callers from resuming inline inside
            /// TrySetResult on the worker thread.
            /// </summary>
            public TaskCompletionSource<ModelReadinessSnapshot> Completion { get; } = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            public Task<ModelReadinessSnapshot> Task => Completion.Task;
        }
    }
}
