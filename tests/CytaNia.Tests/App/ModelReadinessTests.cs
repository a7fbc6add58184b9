/*
 * Exercises ModelReadinessCoordinator over a real ModelService fed by a local server that
 * publishes a manifest and random model bytes, plus one fake repository. The cases are a full
 * download-verify-ready run, a model the manifest does not list, a missing VAD model and its
 * bundled fallback, a cancel mid-download, and a disk failure that follows the caller's cancel.
 * Tests join the App data root collection because Coordinator redirects the static DataPaths root.
 */
using System.Security.Cryptography;
using CytaNia.App.Services;
using CytaNia.App.Services.Models;
using CytaNia.Core.Settings;

namespace CytaNia.Tests.App;

[Collection(AppDataRootCollection.Name)]
public sealed class ModelReadinessTests
{
    /// <summary>
    /// 300,000 random bytes are made once for the class and served as the model, and the manifest
    /// carries their exact size and SHA-256, so only an intact download matches.
    /// </summary>
    private static readonly byte[] Model = RandomNumberGenerator.GetBytes(300_000);

    /// <summary>A model service publishing <paramref name="fileName"/>; the file itself goes through <paramref name="serveFile"/>.</summary>
    private static LocalHttpServer ModelServer(string fileName, Func<System.Net.HttpListenerContext, Task>? serveFile = null) => new(context =>
        context.Request.Url!.AbsolutePath == "/api/models/manifest.json"
            ? LocalHttpServer.Reply(context, 200,
                $"{{\"files\":{{\"{fileName}\":{{\"size\":{Model.Length},\"sha256\":\"{Convert.ToHexString(SHA256.HashData(Model))}\"}}}}}}")
            : serveFile?.Invoke(context) ?? Serve(context));

    /// <summary>
    /// The default file reply sends the whole model with its exact length, whatever path was asked
    /// for.
    /// </summary>
    private static async Task Serve(System.Net.HttpListenerContext context)
    {
        context.Response.ContentLength64 = Model.Length;
        await context.Response.OutputStream.WriteAsync(Model);
        context.Response.Close();
    }

    /// <summary>
    /// Each call points DataPaths at a fresh root and writes a three-byte VAD model file, so
    /// readiness sees a VAD model unless a test deletes it.
    /// </summary>
    private static (ModelService Models, ModelReadinessCoordinator Readiness) Coordinator(LocalHttpServer server)
    {
        AppDataRootCollection.NewRoot();
        File.WriteAllBytes(DataPaths.VadModelFile, [1, 2, 3]);
        // ModelServer answers the manifest only at /api/models/manifest.json and treats every
        // other path as the model file, so the service is rooted at api/models/.
        var models = new ModelService(server.BaseUrl + "api/models/");
        return (models, new ModelReadinessCoordinator(models));
    }

    [Fact]
    public async Task DownloadsAndVerifiesThePublishedModel_ThenReportsReady()
    {
        using var server = ModelServer("ggml-medium.en.bin");
        var (models, readiness) = Coordinator(server);
        var phases = new List<ModelReadinessPhase>();
        // Changed can fire several times in one phase, for example with download progress, which
        // is why the assertion below compares phases.Distinct().
        readiness.Changed += snapshot => phases.Add(snapshot.Phase);

        var result = await readiness.EnsureReadyAsync(ModelTier.MediumEN);

        Assert.Equal(ModelReadinessPhase.Ready, result.Phase);
        Assert.Equal(Model, File.ReadAllBytes(models.PathFor(ModelTier.MediumEN)));
        // Distinct keeps the order in which values first appear, so this also checks that the
        // phases came in this sequence.
        Assert.Equal([ModelReadinessPhase.Checking, ModelReadinessPhase.Downloading, ModelReadinessPhase.Verifying, ModelReadinessPhase.Ready],
            phases.Distinct());
    }

    [Fact]
    public async Task ModelMissingFromTheManifest_IsUnavailable_AndAMissingVadModelFailsUnlessBundled()
    {
        using var server = ModelServer("ggml-some-other-model.bin");
        var (models, readiness) = Coordinator(server);

        // The manifest lists only another file name, so MediumEN has no entry and the result is
        // Unavailable rather than Failed.
        Assert.Equal(ModelReadinessPhase.Unavailable, (await readiness.EnsureReadyAsync(ModelTier.MediumEN)).Phase);

        // With the data-root VAD model gone and no bundled copy yet, the run fails, and its
        // message asks for a reinstall.
        File.Delete(DataPaths.VadModelFile);
        var failed = await readiness.EnsureReadyAsync(ModelTier.MediumEN);
        Assert.Equal(ModelReadinessPhase.Failed, failed.Phase);
        Assert.Contains("Reinstall", failed.Message);

        // The bundled copy beside the program is put in place instead.
        var bundled = Path.Combine(AppContext.BaseDirectory, "Assets", "Models", Path.GetFileName(DataPaths.VadModelFile));
        // Writes into the test binaries' folder, so the finally below removes the file to keep
        // later tests from finding a bundled copy.
        Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
        File.WriteAllBytes(bundled, [7, 7]);
        try
        {
            // EnsureVadModel copies the bundled bytes into the data root, and the next assertion
            // checks this by content.
            Assert.True(models.EnsureVadModel());
            Assert.Equal([7, 7], File.ReadAllBytes(DataPaths.VadModelFile));
        }
        finally
        {
            File.Delete(bundled);
        }
    }

    [Fact]
    public async Task CancelDuringDownload_EndsCancelled_AndLeavesNoModel()
    {
        // Bounds the slow sender: it is cancelled as soon as the test has its result, or after 20
        // seconds at most.
        using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Sends the file slowly, so the download is still running when Cancel comes.
        using var server = ModelServer("ggml-medium.en.bin", async context =>
        {
            context.Response.ContentLength64 = Model.Length;
            // 30 chunks of 10,000 bytes with 40 ms pauses take over a second, which leaves time
            // for Cancel to land while the download is still running.
            for (var sent = 0; sent < Model.Length; sent += 10_000)
            {
                await context.Response.OutputStream.WriteAsync(Model.AsMemory(sent, 10_000), stall.Token);
                await Task.Delay(40, stall.Token);
            }
        });
        var (models, readiness) = Coordinator(server);
        readiness.Changed += snapshot =>
        {
            // Calls Cancel from a separate task, not inside the Changed callback, whenever a
            // Downloading snapshot shows bytes received.
            if (snapshot is { Phase: ModelReadinessPhase.Downloading, BytesDone: > 0 }) _ = Task.Run(readiness.Cancel);
        };

        // WaitAsync caps the wait at 30 seconds, so a cancel that is ignored fails the test
        // instead of hanging it.
        var result = await readiness.EnsureReadyAsync(ModelTier.MediumEN).WaitAsync(TimeSpan.FromSeconds(30));
        stall.Cancel();

        Assert.Equal(ModelReadinessPhase.Cancelled, result.Phase);
        Assert.Equal(ModelReadinessPhase.Cancelled, readiness.Current.Phase);
        // The cancelled download leaves no file, partial or otherwise, at the model's final path.
        Assert.False(File.Exists(models.PathFor(ModelTier.MediumEN)));
    }

    [Fact]
    public async Task DownloadFailingAfterTheCallerCancelled_EndsCancelled()
    {
        using var caller = new CancellationTokenSource();
        // There is no server or data root here, and the fake repository alone drives the
        // coordinator.
        var readiness = new ModelReadinessCoordinator(new FailsOnceCancelled(caller));

        var result = await readiness.EnsureReadyAsync(ModelTier.MediumEN, caller.Token).WaitAsync(TimeSpan.FromSeconds(30));

        // The IOException is thrown after the caller's token was cancelled, and both the result
        // and Current report Cancelled, not Failed.
        Assert.Equal(ModelReadinessPhase.Cancelled, result.Phase);
        Assert.Equal(ModelReadinessPhase.Cancelled, readiness.Current.Phase);
    }

    /// <summary>A repository whose download fails with a disk error after the caller has cancelled.</summary>
    private sealed class FailsOnceCancelled(CancellationTokenSource caller) : IModelRepository
    {
        public bool EnsureVadModel() => true;
        /// <summary>
        /// This always returns an entry, and IsVerifiedAsync always answers false, so every run
        /// reaches DownloadAsync.
        /// </summary>
        public Task<CytaNia.Engine.Models.ModelManifestEntry?> GetManifestEntryAsync(ModelTier tier, CancellationToken ct) =>
            Task.FromResult<CytaNia.Engine.Models.ModelManifestEntry?>(new("ggml-medium.en.bin", 10, "00", "http://127.0.0.1/"));
        public Task<bool> IsVerifiedAsync(CytaNia.Engine.Models.ModelManifestEntry entry, CancellationToken ct) => Task.FromResult(false);
        public async Task DownloadAsync(CytaNia.Engine.Models.ModelManifestEntry entry, IProgress<CytaNia.Engine.Models.DownloadProgress> progress, CancellationToken ct)
        {
            // Yielding first makes the method return an incomplete task, so the cancel and the
            // throw happen after EnsureReadyAsync is already awaiting the download.
            await Task.Yield();
            caller.Cancel();
            throw new IOException("The disk is full.");
        }
    }
}
