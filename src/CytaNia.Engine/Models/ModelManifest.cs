namespace CytaNia.Engine.Models;

/// <summary>
/// One downloadable model artifact.
/// </summary>
public sealed record ModelManifestEntry(string FileName, long SizeBytes, string Sha256, string Url);

/// <summary>
/// Download progress.
/// </summary>
public sealed record DownloadProgress(
    string FileName,
    long BytesDone,
    long BytesTotal,
    double Percent,
    double BytesPerSecond = 0,
    TimeSpan? Eta = null);
