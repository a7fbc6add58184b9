using Velopack;

namespace CytaNia.App.Services;

/// <summary>
/// Checks the Velopack feed and downloads a newer release, which Velopack applies at the next start.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultFeedUrl = "https://dictation.example/updates/";
    /// <summary>Points the update feed elsewhere, such as a local folder or server.</summary>
    public const string FeedVariable = "CYTANIA_UPDATE_URL";

    private readonly string _feedUrl = ServiceEndpoint.Resolve(FeedVariable, DefaultFeedUrl);

    public async Task<UpdateCheckResult> CheckAndStageAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var manager = new UpdateManager(_feedUrl);
            // Development and test runs are not installs; the other UpdateManager calls throw there.
            if (!manager.IsInstalled)
                return new UpdateCheckResult(UpdateCheckStatus.NotInstalled, "Updates are handled by the installed version of CytaNia.");
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate, "CytaNia is up to date.");
            await manager.DownloadUpdatesAsync(update, null, cancellationToken).ConfigureAwait(false);
            var version = update.TargetFullRelease.Version.ToString();
            FileLog.Info($"update staged version={version}");
            return new UpdateCheckResult(UpdateCheckStatus.UpdateStaged, $"CytaNia {version} is ready and installs the next time CytaNia starts.", version);
        }
        catch (Exception ex)
        {
            FileLog.Error("update check failed", ex);
            return new UpdateCheckResult(UpdateCheckStatus.Failed, "The update check did not complete. Try again later.");
        }
    }
}
