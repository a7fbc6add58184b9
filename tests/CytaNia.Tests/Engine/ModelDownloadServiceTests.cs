/*
 * Drives ModelDownloadService against a local HTTP server. Its handler, Answer, logs each
 * request's file name and Range header into _requests, then serves the manifest, the model bytes
 * or a 404. The model is 300,000 random bytes whose lower-case SHA-256 hex goes into the manifest;
 * one test replaces _manifestSha before fetching the manifest so that verification fails. Each
 * test instance uses its own temporary models folder, which Dispose deletes after shutting the
 * server down. The tests assert on the files left in that folder and on how many requests the
 * server logged.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using CytaNia.Engine.Models;
using CytaNia.Tests.App;

namespace CytaNia.Tests.Engine;

/// <summary>
/// The download service against a small model server on 127.0.0.1: the manifest at
/// <c>manifest.json</c> and files under the same base, with optional Range support.
/// </summary>
public sealed class ModelDownloadServiceTests : IDisposable
{
    private const string FileName = "ggml-test.bin";
    /// <summary>
    /// Random content matters at the integrity check: a same-size file of zeros hashes differently.
    /// </summary>
    private readonly byte[] _model = RandomNumberGenerator.GetBytes(300_000);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cytania-models-" + Guid.NewGuid().ToString("N"));
    private readonly LocalHttpServer _server;
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly string _base;
    /// <summary>
    /// Not readonly, because Answer reads it on every request and a test may change it before the
    /// manifest is fetched.
    /// </summary>
    private string _manifestSha;

    public ModelDownloadServiceTests()
    {
        _manifestSha = Convert.ToHexString(SHA256.HashData(_model)).ToLowerInvariant();
        // Closing in finally ends every response, including the early return on 404.
        _server = new LocalHttpServer(context =>
        {
            try { Answer(context); }
            finally { context.Response.Close(); }
            return Task.CompletedTask;
        });
        // The manifest and the files share one base, and Answer looks only at the last URL
        // segment.
        _base = _server.BaseUrl + "api/models/";
    }

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Download_FetchesTheManifestedFile_VerifiesIt_AndLaterTrustsTheIntegrityCache()
    {
        var service = CreateService();
        var entry = Assert.Single(await service.FetchManifestAsync(CancellationToken.None));
        // Only the test file comes back, with its URL built from the file base; the manifest's
        // second entry, named with a parent-directory step, is left out.
        Assert.Equal(new ModelManifestEntry(FileName, _model.Length, _manifestSha, _base + FileName), entry);

        var reports = new List<DownloadProgress>();
        // SyncProgress reports on the calling thread, unlike Progress<T>, so reports is complete
        // when the await returns.
        await service.DownloadAsync(entry, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal(_model, await File.ReadAllBytesAsync(Path.Combine(_dir, FileName)));
        // No .partial file is left once the download completes.
        Assert.False(File.Exists(Path.Combine(_dir, FileName + ".partial")));
        Assert.Equal(100, reports[^1].Percent);
        // The integrity cache file is written next to the model after verification.
        Assert.True(File.Exists(Path.Combine(_dir, ".integrity-cache.json")));
        Assert.True(service.IsPresent(FileName, _model.Length));

        // A new service instance (next launch) trusts the cache and fetches nothing.
        var requestsBefore = _requests.Count;
        // A new instance reads the cache from the same folder, and the request count taken just
        // before shows it makes no requests.
        var again = CreateService();
        Assert.True(await again.VerifyInstalledAsync(entry, CancellationToken.None));
        // Progress may be null.
        await again.DownloadAsync(entry, null, CancellationToken.None);
        Assert.Equal(requestsBefore, _requests.Count);

        // The cache is keyed on size and write time: an unchanged stamp skips hashing, a changed one re-hashes.
        var path = Path.Combine(_dir, FileName);
        var stamp = File.GetLastWriteTimeUtc(path);
        // Same length and all zeros, with the old stamp restored: verification still passes, so
        // the cached result was used without hashing.
        await File.WriteAllBytesAsync(path, new byte[_model.Length]);
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.True(await again.VerifyInstalledAsync(entry, CancellationToken.None));
        // A stamp moved by one minute forces a re-hash, which finds the zeroed content and fails.
        File.SetLastWriteTimeUtc(path, stamp.AddMinutes(1));
        Assert.False(await again.VerifyInstalledAsync(entry, CancellationToken.None));
    }

    [Fact]
    public async Task Download_ResumesAPartialFileWithARangeRequest()
    {
        Directory.CreateDirectory(_dir);
        // A .partial file holding the first 120,000 bytes, as an interrupted download leaves it.
        await File.WriteAllBytesAsync(Path.Combine(_dir, FileName + ".partial"), _model[..120_000]);
        var service = CreateService();
        var entry = (await service.FetchManifestAsync(CancellationToken.None)).Single();

        await service.DownloadAsync(entry, null, CancellationToken.None);

        // Each log entry is the file name, a space and the Range header; Answer replies 206 with
        // the remaining 180,000 bytes.
        Assert.Contains($"{FileName} bytes=120000-", _requests);
        Assert.Equal(_model, await File.ReadAllBytesAsync(Path.Combine(_dir, FileName)));
    }

    [Fact]
    public async Task Download_WithTheWrongHash_IsRejectedAndRemoved()
    {
        // 64 hex characters, the length of a SHA-256 digest, that do not match the served bytes.
        _manifestSha = new string('a', 64);
        var service = CreateService();
        var entry = (await service.FetchManifestAsync(CancellationToken.None)).Single();

        await Assert.ThrowsAsync<ModelIntegrityException>(() => service.DownloadAsync(entry, null, CancellationToken.None));

        // Neither the final file nor the partial survives a failed check.
        Assert.False(File.Exists(Path.Combine(_dir, FileName)));
        Assert.False(File.Exists(Path.Combine(_dir, FileName + ".partial")));
        Assert.False(await service.VerifyInstalledAsync(entry, CancellationToken.None));
    }

    [Fact]
    public async Task Download_OfAFileTheServerLacks_IsUnavailableWithoutRetry()
    {
        var service = CreateService();
        // Built without the manifest, for a name the server answers with 404.
        var missing = new ModelManifestEntry("ggml-missing.bin", 10, _manifestSha, _base + "ggml-missing.bin");

        await Assert.ThrowsAsync<ModelUnavailableException>(() => service.DownloadAsync(missing, null, CancellationToken.None));

        // Exactly one request for the name shows the 404 was not retried.
        Assert.Single(_requests, request => request.StartsWith("ggml-missing.bin", StringComparison.Ordinal));
    }

    /// <summary>
    /// The 20 s timeout bounds a stuck request, and the third argument returns long.MaxValue for
    /// any input.
    /// </summary>
    private ModelDownloadService CreateService() =>
        new(_dir, new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, _ => long.MaxValue,
            manifestUrl: _base + "manifest.json", fileUrlBase: _base);

    private void Answer(HttpListenerContext context)
    {
        // Only the final path segment is used, so files are matched by name alone.
        var name = context.Request.Url!.Segments[^1];
        // Null when the request has no Range header, which is then logged as an empty suffix.
        var range = context.Request.Headers["Range"];
        _requests.Enqueue(name + " " + range);
        var response = context.Response;
        byte[] body;
        if (name == "manifest.json")
        {
            // The manifest maps each file name to its sha256 and size; the second name steps out
            // of the folder.
            body = System.Text.Encoding.UTF8.GetBytes(
                "{\"files\":{\"" + FileName + "\":{\"sha256\":\"" + _manifestSha + "\",\"size\":" + _model.Length
                + "},\"../evil.bin\":{\"sha256\":\"" + _manifestSha + "\",\"size\":5}}}");
        }
        else if (name == FileName)
        {
            // Handles only the open-ended form: "bytes=120000-" parses to 120000, and without a
            // header the whole file is sent.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            body = _model[from..];
            if (range is not null)
            {
                // For a 120000 start this sends "bytes 120000-299999/300000".
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{_model.Length - 1}/{_model.Length}";
            }
        }
        else
        {
            // Any other name gets a 404 with no body.
            response.StatusCode = 404;
            return;
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
