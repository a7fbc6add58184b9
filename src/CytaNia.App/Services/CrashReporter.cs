using System.Windows.Threading;

namespace CytaNia.App.Services;

/// <summary>
/// Writes unhandled exceptions to a crash file in the logs folder: type, message, stack and context,
/// never transcript text.
/// </summary>
public sealed class CrashReporter : IDisposable
{
    private readonly System.Windows.Application _app;
    private readonly Func<string> _logsDirectory;
    private int _disposed;

    public CrashReporter(System.Windows.Application app, Func<string> logsDirectory)
    {
        _app = app;
        _logsDirectory = logsDirectory;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        _app.DispatcherUnhandledException += OnDispatcherException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public void Report(Exception ex, string context)
    {
        FileLog.Error("crash: " + context, ex);
        try
        {
            var directory = _logsDirectory();
            Directory.CreateDirectory(directory);
            // A second crash in the same second is appended to the same file.
            File.AppendAllText(
                Path.Combine(directory, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
                $"CytaNia {App.AppVersion}{Environment.NewLine}" +
                $"Time: {DateTimeOffset.Now:O}{Environment.NewLine}" +
                $"Context: {context}{Environment.NewLine}" +
                $"{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Never crash while reporting a crash.
        }
    }

    private void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex) Report(ex, e.IsTerminating ? "Unhandled (terminating)" : "Unhandled");
    }

    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Report(e.Exception, "UI thread");
        // The tray app stays alive: dictation and delivery do not run on the UI thread.
        e.Handled = true;
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Report(e.Exception, "Background task");
        e.SetObserved();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainException;
        _app.DispatcherUnhandledException -= OnDispatcherException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }
}
