/*
 * Fetches a JSON manifest of model files, downloads a chosen file into a ".partial" file beside
 * its target with HTTP range resume and bounded retries, and moves it into place only after its
 * size and SHA-256 match the manifest. DownloadAsync drives the flow: it asks VerifyInstalledAsync
 * whether the installed copy already matches, promotes a partial file that is already full size,
 * checks free disk space, then loops DownloadAttemptAsync and VerifyAndPromoteAsync. A JSON
 * integrity cache in the models directory stores size, last-write time and hash for files that
 * passed hashing, so later checks can skip re-hashing while that metadata is unchanged. IO and
 * HTTP request failures are retried, while a missing model, an integrity failure or cancellation
 * ends the download at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CytaNia.Engine.Models;

/// <summary>Downloads, resumes, verifies and atomically installs Whisper models.</summary>
public sealed partial class ModelDownloadService {
    public const string DefaultManifestUrl = "https://models.example/api/models/manifest.json";
    public const string DefaultFileUrlBase = "https://models.example/api/models/";
    /// <summary>
    /// 500 MiB (524,288,000 bytes) that must stay free on top of the bytes still to be written.
    /// </summary>
    private const long SafetyMarginBytes = 500L * 1024 * 1024;

    private readonly string _modelsDir;
    private readonly HttpClient _http;
    /// <summary>
    /// Maps a target path to its free bytes on that drive; callers can pass their own function in
    /// place of the drive query.
    /// </summary>
    private readonly Func<string, long> _freeSpaceBytes;
    private readonly int _maxAttempts;
    private readonly string _manifestUrl;
    private readonly string _fileUrlBase;
    private readonly string _integrityCachePath;
    /// <summary>
    /// One lock per instance serializes the read-modify-write of the cache file.
    /// </summary>
    private readonly object _integrityCacheGate = new();

    public ModelDownloadService(
        string modelsDir,
        HttpClient? http = null,
        Func<string, long>? freeSpaceBytes = null,
        int maxAttempts = 3,
        string manifestUrl = DefaultManifestUrl,
        string fileUrlBase = DefaultFileUrlBase) {
        _modelsDir = modelsDir;
        // When no client is passed, one with a 30-minute timeout is created here.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _freeSpaceBytes = freeSpaceBytes ?? AvailableFreeSpace;
        // Zero or negative values still give one attempt.
        _maxAttempts = Math.Max(1, maxAttempts);
        _manifestUrl = manifestUrl;
        _fileUrlBase = fileUrlBase;
        _integrityCachePath = Path.Combine(modelsDir, ".integrity-cache.json");
    }

    /// <summary>
    /// Expects a root object whose "files" object is keyed by file name; any other shape yields an
    /// empty list rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<ModelManifestEntry>> FetchManifestAsync(CancellationToken cancellationToken) {
        using var response = await _http.GetAsync(_manifestUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
        var entries = new List<ModelManifestEntry>();
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("files", out var files) ||
            files.ValueKind != JsonValueKind.Object) {
            return entries;
        }

        foreach (var file in files.EnumerateObject()) {
            // Lowercased so hashes stored later in the integrity cache share one form.
            var sha = ReadString(file.Value, "sha256")?.ToLowerInvariant();
            var size = ReadLong(file.Value, "size") ?? 0;
            // Silently skips names with a directory part ("sub/a.bin" gives "a.bin", which differs
            // from the name), missing or non-positive sizes, and hashes that are not 64 hex
            // digits.
            if (Path.GetFileName(file.Name) != file.Name || size <= 0 || sha is null || !Sha256Pattern().IsMatch(sha)) {
                continue;
            }
            // Download URL is the base plus the escaped name, so "base model.bin" becomes
            // "base%20model.bin".
            entries.Add(new ModelManifestEntry(
                file.Name,
                size,
                sha,
                _fileUrlBase + Uri.EscapeDataString(file.Name)));
        }
        return entries;
    }

    /// <summary>
    /// Checks the size only, without hashing; an expected size of zero or less always gives false.
    /// </summary>
    public bool IsPresent(string fileName, long expectedBytes) {
        var path = Path.Combine(_modelsDir, fileName);
        return File.Exists(path) && expectedBytes > 0 && new FileInfo(path).Length == expectedBytes;
    }

    /// <summary>
    /// True only when the file has the manifest size and either the integrity cache vouches for it
    /// or a full hash matches.
    /// </summary>
    public async Task<bool> VerifyInstalledAsync(ModelManifestEntry entry, CancellationToken cancellationToken) {
        ValidateEntry(entry);
        var path = Path.Combine(_modelsDir, entry.FileName);
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        if (info.Length != entry.SizeBytes) return false;
        // Avoid re-hashing a large model on every launch when metadata is unchanged.
        if (IntegrityCacheMatches(entry, info)) return true;
        var trusted = await HashMatchesAsync(path, entry.Sha256, cancellationToken).ConfigureAwait(false);
        // Only successful hashes are cached, so a failed file is hashed again next time.
        if (trusted) RememberIntegrity(entry, info);
        return trusted;
    }

    public async Task DownloadAsync(ModelManifestEntry entry, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken) {
        ValidateEntry(entry);
        Directory.CreateDirectory(_modelsDir);
        var finalPath = Path.Combine(_modelsDir, entry.FileName);
        var partialPath = finalPath + ".partial";

        // A verified install needs no network, so it reports 100% and returns.
        if (await VerifyInstalledAsync(entry, cancellationToken).ConfigureAwait(false)) {
            progress?.Report(Progress(entry, entry.SizeBytes, 0));
            return;
        }
        // A partial file already at full size is hashed and promoted without downloading; if its
        // hash fails, VerifyAndPromoteAsync deletes it and throws, and that exception is not
        // retried.
        if (File.Exists(partialPath) && new FileInfo(partialPath).Length == entry.SizeBytes) {
            await VerifyAndPromoteAsync(entry, partialPath, finalPath, cancellationToken).ConfigureAwait(false);
            progress?.Report(Progress(entry, entry.SizeBytes, 0));
            return;
        }

        // Counts bytes already in the partial file, so a resumed download needs less free space.
        EnsureDiskSpace(entry.SizeBytes, partialPath);

        Exception? lastFailure = null;
        // Each attempt resumes from whatever bytes the previous failed attempt left in the partial
        // file.
        for (var attempt = 1; attempt <= _maxAttempts; attempt++) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                await DownloadAttemptAsync(entry, partialPath, progress, cancellationToken).ConfigureAwait(false);
                await VerifyAndPromoteAsync(entry, partialPath, finalPath, cancellationToken).ConfigureAwait(false);
                return;
            } catch (OperationCanceledException) {
                throw;
            } catch (ModelUnavailableException) {
                throw;
            } catch (ModelIntegrityException) {
                throw;
            } catch (Exception ex) when (ex is IOException or HttpRequestException) {
                lastFailure = ex;
                if (attempt == _maxAttempts) break;
                await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
        // The partial file is kept, so a later call resumes where this one stopped.
        throw new IOException(
            $"The {entry.FileName} download stopped early after {_maxAttempts} attempts. Choose Retry to continue where it left off.",
            lastFailure);
    }

    private async Task DownloadAttemptAsync(
        ModelManifestEntry entry,
        string partialPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken) {
        // A partial file longer than the published size cannot be a prefix of it, so it is deleted
        // and the download starts from zero.
        var resumeOffset = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        if (resumeOffset > entry.SizeBytes) {
            File.Delete(partialPath);
            resumeOffset = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, entry.Url);
        // Open-ended range, "bytes=N-", asks for everything from the resume offset onward.
        if (resumeOffset > 0) request.Headers.Range = new RangeHeaderValue(resumeOffset, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new ModelUnavailableException(entry.FileName + " is not available from the model service.");
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
            // 416 at exactly the full size means nothing is left to fetch; returning lets
            // VerifyAndPromoteAsync hash the file.
            if (resumeOffset == entry.SizeBytes) return;
            throw new IOException("The model service rejected the resume offset.");
        }
        // Server errors become HttpRequestException so the caller retries; other non-success codes
        // such as 403 become ModelUnavailableException, which is not retried.
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException($"The model service returned {(int)response.StatusCode}.");
        if (!response.IsSuccessStatusCode)
            throw new ModelUnavailableException($"The model service returned {(int)response.StatusCode} for {entry.FileName}.");
        // A 200 reply ignored the Range header and carries the whole body, so writing restarts at
        // zero (Create mode below).
        if (resumeOffset > 0 && response.StatusCode == HttpStatusCode.OK) {
            resumeOffset = 0;
        } else if (resumeOffset > 0 && response.StatusCode == HttpStatusCode.PartialContent &&
            response.Content.Headers.ContentRange?.From != resumeOffset) {
            // A 206 reply starting at another offset would corrupt the file if appended, so the
            // partial file is dropped and the IOException triggers a fresh retry.
            File.Delete(partialPath);
            throw new IOException("The model service returned a mismatched resume range.");
        }

        var clock = Stopwatch.StartNew();
        var mode = resumeOffset > 0 ? FileMode.Append : FileMode.Create;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = new FileStream(
            partialPath, mode, FileAccess.Write, FileShare.None, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[128 * 1024];
        var total = resumeOffset;
        var lastReportMs = 0L;
        while (true) {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing, so the partial file never grows past the published size; the
            // integrity exception ends the download without a retry.
            if (total + read > entry.SizeBytes) {
                await destination.DisposeAsync().ConfigureAwait(false);
                try { File.Delete(partialPath); } catch { }
                throw new ModelIntegrityException("The model service returned more data than the published size for " + entry.FileName + ". The partial file was removed.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            // Progress is throttled to about every 120 ms. Speed counts only this attempt's bytes:
            // resumed at 100 MB and at 160 MB after 4 s gives 15 MB/s.
            if (clock.ElapsedMilliseconds - lastReportMs >= 120) {
                lastReportMs = clock.ElapsedMilliseconds;
                progress?.Report(Progress(entry, total, total > resumeOffset ? (total - resumeOffset) / clock.Elapsed.TotalSeconds : 0));
            }
        }
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(Progress(entry, total, total > resumeOffset ? (total - resumeOffset) / clock.Elapsed.TotalSeconds : 0));
        // A body that ends short throws IOException, so the retry loop resumes from the bytes
        // already written.
        if (total != entry.SizeBytes) throw new IOException($"The download ended at {total:N0} of {entry.SizeBytes:N0} bytes.");
    }

    /// <summary>
    /// Percent is completed * 100 / size, so 250 of 1000 bytes gives 25.0. The remaining time is
    /// given only above 1 byte/s: 750 bytes left at 250 B/s gives 3 s.
    /// </summary>
    private static DownloadProgress Progress(ModelManifestEntry entry, long done, double bytesPerSecond) {
        var completed = Math.Clamp(done, 0, entry.SizeBytes);
        var remaining = Math.Max(0, entry.SizeBytes - completed);
        return new DownloadProgress(
            entry.FileName,
            completed,
            entry.SizeBytes,
            completed * 100.0 / entry.SizeBytes,
            bytesPerSecond,
            bytesPerSecond > 1 ? TimeSpan.FromSeconds(remaining / bytesPerSecond) : null);
    }

    /// <summary>
    /// Promotes only after the size and hash match. The partial file sits in the same directory, so
    /// the move with overwrite replaces the old model by renaming.
    /// </summary>
    private async Task VerifyAndPromoteAsync(
        ModelManifestEntry entry,
        string partialPath,
        string finalPath,
        CancellationToken cancellationToken) {
        if (!File.Exists(partialPath)) throw new FileNotFoundException("The model download is missing.", partialPath);
        var actualSize = new FileInfo(partialPath).Length;
        if (actualSize != entry.SizeBytes)
            throw new IOException($"The downloaded model has {actualSize:N0} bytes; expected {entry.SizeBytes:N0}.");
        if (!await HashMatchesAsync(partialPath, entry.Sha256, cancellationToken).ConfigureAwait(false)) {
            File.Delete(partialPath);
            throw new ModelIntegrityException(entry.FileName + " failed its security check. The damaged copy was removed; choose Retry.");
        }

        File.Move(partialPath, finalPath, overwrite: true);
        // Caches the final file's metadata after the move, so the next VerifyInstalledAsync can
        // skip hashing.
        RememberIntegrity(entry, new FileInfo(finalPath));
    }

    /// <summary>
    /// Any change in size, last-write ticks or expected hash makes the cache miss and forces a full
    /// hash.
    /// </summary>
    private bool IntegrityCacheMatches(ModelManifestEntry entry, FileInfo file) {
        lock (_integrityCacheGate) {
            var cache = ReadIntegrityCache();
            return cache.TryGetValue(entry.FileName, out var cached) &&
                cached.SizeBytes == file.Length &&
                cached.LastWriteUtcTicks == file.LastWriteTimeUtc.Ticks &&
                cached.Sha256.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Writes a temp file and then moves it, so readers never see a half-written cache; failures
    /// are ignored.
    /// </summary>
    private void RememberIntegrity(ModelManifestEntry entry, FileInfo file) {
        lock (_integrityCacheGate) {
            try {
                var cache = ReadIntegrityCache();
                cache[entry.FileName] = new IntegrityCacheEntry(file.Length, file.LastWriteTimeUtc.Ticks, entry.Sha256.ToLowerInvariant());
                var temp = _integrityCachePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(cache));
                File.Move(temp, _integrityCachePath, overwrite: true);
            } catch (Exception) {
                // The cache only avoids re-hashing large files; the next check rebuilds it.
            }
        }
    }

    /// <summary>
    /// A missing, unreadable or invalid cache gives an empty dictionary, so every file is simply
    /// re-hashed.
    /// </summary>
    private Dictionary<string, IntegrityCacheEntry> ReadIntegrityCache() {
        try {
            return File.Exists(_integrityCachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, IntegrityCacheEntry>>(File.ReadAllText(_integrityCachePath))
                    ?? new Dictionary<string, IntegrityCacheEntry>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, IntegrityCacheEntry>(StringComparer.OrdinalIgnoreCase);
        } catch (Exception) {
            return new Dictionary<string, IntegrityCacheEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Example: a 2 GiB model with 1.5 GiB already present needs 512 + 500 = 1012 MiB; with 800 MiB
    /// free, the shortfall is 212 MiB, shown as "0.2 GB" (never below 0.1).
    /// </summary>
    private void EnsureDiskSpace(long neededBytes, string targetPath) {
        var alreadyPresent = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0L;
        var remainingToWrite = Math.Max(0, neededBytes - alreadyPresent);
        var required = remainingToWrite + SafetyMarginBytes;
        var available = _freeSpaceBytes(targetPath);
        if (available >= required) return;

        var shortfall = required - Math.Max(0, available);
        var gigabytes = Math.Max(0.1, shortfall / 1024.0 / 1024 / 1024);
        throw new IOException(
            $"Not enough disk space. Please free up about {gigabytes:F1} GB and choose Retry.");
    }

    /// <summary>
    /// An unknown root or a failed drive query gives long.MaxValue, so the space check passes.
    /// </summary>
    private static long AvailableFreeSpace(string targetPath) {
        try {
            var root = Path.GetPathRoot(Path.GetFullPath(targetPath));
            return root is null ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
        } catch (Exception) {
            return long.MaxValue;
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedSha256, CancellationToken cancellationToken) {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // ToHexString returns uppercase hex, so the comparison ignores case.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the same rules as manifest parsing plus a non-blank URL; throwing
    /// ModelUnavailableException means callers do not retry it.
    /// </summary>
    private static void ValidateEntry(ModelManifestEntry entry) {
        if (entry.SizeBytes <= 0 || string.IsNullOrWhiteSpace(entry.Url) ||
            Path.GetFileName(entry.FileName) != entry.FileName || !Sha256Pattern().IsMatch(entry.Sha256)) {
            throw new ModelUnavailableException(entry.FileName + " is missing a complete size and SHA-256 publication record.");
        }
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Fractional or out-of-range numbers such as 1.5 give null, so the manifest entry is skipped.
    /// </summary>
    private static long? ReadLong(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// Exactly 64 hex digits, in either case.
    /// </summary>
    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// Stored in the cache JSON keyed by file name.
    /// </summary>
    private sealed record IntegrityCacheEntry(long SizeBytes, long LastWriteUtcTicks, string Sha256);
}
