using CytaNia.Core.Models;
using CytaNia.Core.Settings;
using CytaNia.Engine.Models;

namespace CytaNia.App.Services.Models;

/// <summary>What ModelReadinessCoordinator needs from the model store.</summary>
public interface IModelRepository
{
    /// <summary>True when the bundled voice-activity model is in place.</summary>
    bool EnsureVadModel();

    /// <summary>The published entry for the tier's file, or null when the service does not offer it.</summary>
    Task<ModelManifestEntry?> GetManifestEntryAsync(ModelTier tier, CancellationToken ct);

    Task<bool> IsVerifiedAsync(ModelManifestEntry entry, CancellationToken ct);

    Task DownloadAsync(ModelManifestEntry entry, IProgress<DownloadProgress> progress, CancellationToken ct);
}

/// <summary>
/// The speech models under DataPaths.Models: the tier's file from the catalogue, downloaded and verified
/// through ModelDownloadService, and the Silero VAD model that ships with CytaNia.
/// </summary>
public sealed class ModelService : IModelRepository
{
    /// <summary>Points the model service (manifest.json and the files beside it) elsewhere, such as a local server.</summary>
    public const string ServiceUrlVariable = "CYTANIA_MODELS_URL";

    private readonly ModelDownloadService _downloads;

    /// <param name="serviceUrl">Base URL of manifest.json and the model files; null for the variable or the built-in service.</param>
    public ModelService(string? serviceUrl = null)
    {
        var fileUrlBase = serviceUrl ?? ServiceEndpoint.Resolve(ServiceUrlVariable, ModelDownloadService.DefaultFileUrlBase);
        _downloads = fileUrlBase == ModelDownloadService.DefaultFileUrlBase
            ? new ModelDownloadService(DataPaths.Models)
            : new ModelDownloadService(DataPaths.Models, manifestUrl: fileUrlBase + "manifest.json", fileUrlBase: fileUrlBase);
    }

    public string PathFor(ModelTier tier) => Path.Combine(DataPaths.Models, FileNameFor(tier));

    public bool EnsureVadModel()
    {
        var installed = DataPaths.VadModelFile;
        if (File.Exists(installed) && new FileInfo(installed).Length > 0) return true;
        // Shipped beside the program; never downloaded.
        var bundled = Path.Combine(AppContext.BaseDirectory, "Assets", "Models", Path.GetFileName(installed));
        if (!File.Exists(bundled)) return false;
        try
        {
            Directory.CreateDirectory(DataPaths.Models);
            File.Copy(bundled, installed, overwrite: true);
            return true;
        }
        catch (IOException ex)
        {
            FileLog.Error("bundled VAD model copy failed", ex);
            return false;
        }
    }

    public async Task<ModelManifestEntry?> GetManifestEntryAsync(ModelTier tier, CancellationToken ct)
    {
        var fileName = FileNameFor(tier);
        var entries = await _downloads.FetchManifestAsync(ct).ConfigureAwait(false);
        return entries.FirstOrDefault(entry => entry.FileName.Equals(fileName, StringComparison.Ordinal));
    }

    public Task<bool> IsVerifiedAsync(ModelManifestEntry entry, CancellationToken ct) =>
        _downloads.VerifyInstalledAsync(entry, ct);

    public Task DownloadAsync(ModelManifestEntry entry, IProgress<DownloadProgress> progress, CancellationToken ct) =>
        _downloads.DownloadAsync(entry, progress, ct);

    private static string FileNameFor(ModelTier tier) => ModelCatalog.For(tier).FileName;
}
