/*
 * Provides a loopback HTTP server for tests and an xUnit collection for tests that share the App's
 * static data root. The server takes a free port, runs an accept loop on a background task, and
 * records each request's path and body before handing the request to the test's handler, which
 * usually answers through Reply.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CytaNia.Tests.App;

/// <summary>An HttpListener on 127.0.0.1 for one test: answers through a handler, records what it got, stops on Dispose.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _handler;
    /// <summary>
    /// Cancels itself after 60 seconds, and Stopping hands this token to handlers that send slowly.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(60));

    public LocalHttpServer(Func<HttpListenerContext, Task> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _handler = handler;
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Path and body of every request, in arrival order.</summary>
    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    public CancellationToken Stopping => _stop.Token;

    /// <summary>
    /// Sets the length before writing, so the client gets a fixed-length body, and then Close
    /// finishes the response.
    /// </summary>
    public static async Task Reply(HttpListenerContext context, int status, string body = "")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning here is what
            // ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a slow handler does not hold up the next
            // accept.
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(context.Request.InputStream);
                // The request is queued before the handler runs, so Requests lists it even when
                // the handler throws.
                Requests.Enqueue((context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
                // When a handler throws, the response is aborted, so the client sees a dropped
                // connection rather than waiting for a reply.
                try { await _handler(context); }
                catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
            });
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}

/// <summary>Tests that redirect the App's static data root run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataRootCollection
{
    public const string Name = "App data root";

    /// <summary>
    /// Each call makes a new uniquely named folder under the temp path, points DataPaths at it and
    /// creates it, then returns the path.
    /// </summary>
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "cytania-tests", Guid.NewGuid().ToString("N"));
        CytaNia.App.Services.DataPaths.ConfigureTestRoot(root);
        CytaNia.App.Services.DataPaths.EnsureCreated();
        return root;
    }
}
