using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Velopack;

namespace CytaNia.App;

public static class Program
{
    private const string MutexName = "CytaNia.SingleInstance";
    private const string PipeName = "CytaNia.Activate";

    private static Mutex? _mutex;
    private static CancellationTokenSource? _activationCancellation;
    private static Thread? _activationThread;

    [STAThread]
    public static void Main(string[] args)
    {
        var testRoot = LaunchIsolation.ResolveDataRoot(args);
        // The --delivertest sink window runs beside the instance that started it, under its own name.
        var runtimeSuffix = args.Contains("--sinkwindow") ? ".sink" : string.Empty;
        if (testRoot != null)
        {
            // Validate and redirect persistence before services touch config.
            Services.DataPaths.ConfigureTestRoot(testRoot);
            // Hash rather than sanitize: arbitrary harness roots need not be
            // path-safe, but equal roots deterministically share one lifetime.
            runtimeSuffix = "." + Convert
                .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    Services.DataPaths.Root)))[..16];
        }

        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                Services.AutostartService.Set(false);
            })
            .Run();

        // A UI-acceptance/test root must not share the user's real app
        // process. The harness still controls that exact process; one test
        // cannot suppress or activate production CytaNia.
        var mutexName = MutexName + runtimeSuffix;
        var pipeName = PipeName + runtimeSuffix;
        // The mutex is created owned and held for the whole run; a second launch with the same
        // suffix sees createdNew false and only signals the first.
        _mutex = new Mutex(true, mutexName, out var createdNew);
        if (!createdNew)
        {
            SignalExistingInstance(pipeName);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        _activationCancellation = new CancellationTokenSource();
        ListenForActivation(app, pipeName, _activationCancellation.Token);
        app.Exit += (_, _) => StopActivationListener();
        app.Run();
        StopActivationListener();
        // GC.KeepAlive keeps the mutex reachable until after Run, so it cannot be collected and
        // the name released while the app is still running.
        _mutex.Dispose();
        GC.KeepAlive(_mutex);
    }

    private static void SignalExistingInstance(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // Waits at most 1.5 seconds for the running instance's listener; a timeout or closed
            // pipe lands in the catch and this launch just exits.
            client.Connect(1500);
            using var writer = new StreamWriter(client);
            writer.Write("show");
            writer.Flush();
        }
        catch (Exception)
        {
            // Most likely the app was started at the moment of exit. Nothing to do.
        }
    }

    private static void ListenForActivation(
        App app,
        string pipeName,
        CancellationToken cancellationToken)
    {
        _activationThread = new Thread(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time: each connection is served, disposed and
                    // recreated by the loop, so only one client can be accepted per pass.
                    using var server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    // Blocks this background thread until a client connects or cancellation fires;
                    // the token ends the wait during shutdown.
                    server.WaitForConnectionAsync(cancellationToken).GetAwaiter().GetResult();
                    // Once the dispatcher is shutting down, queuing ShowHome would run against a
                    // closing app, so the listener stops instead.
                    if (app.Dispatcher.HasShutdownStarted) break;
                    app.Dispatcher.BeginInvoke(() =>
                    {
                        // Checked again on the UI thread because shutdown may begin between
                        // queuing and running.
                        if (!app.Dispatcher.HasShutdownStarted) app.ShowHome();
                    });
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                    // Keep waiting; a warning may have stolen an activation.
                    if (cancellationToken.IsCancellationRequested) break;
                }
            }
        })
        { IsBackground = true, Name = "cd-activation-pipe" };
        _activationThread.Start();
    }

    private static void StopActivationListener()
    {
        // Exchange makes this run once even though it is called from both app.Exit and after Run
        // returns; the second call sees null and returns.
        var cancellation = Interlocked.Exchange(ref _activationCancellation, null);
        if (cancellation == null) return;
        cancellation.Cancel();
        var thread = _activationThread;
        // Joining the current thread would deadlock, and the join is capped at one second so exit
        // cannot hang on the listener.
        if (thread is { IsAlive: true } &&
            !ReferenceEquals(thread, Thread.CurrentThread))
        {
            thread.Join(TimeSpan.FromSeconds(1));
        }
        cancellation.Dispose();
        _activationThread = null;
    }
}
