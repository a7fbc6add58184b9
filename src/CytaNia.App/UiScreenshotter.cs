using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CytaNia.App.Services;
using CytaNia.App.Windows;

namespace CytaNia.App;

/// <summary>
/// The --uiscreens mode: opens every screen in turn, renders it to a PNG and closes it. Runs
/// synchronously on the dispatcher thread with <see cref="App.ScreenshotMode"/> set, so windows
/// skip devices, hooks and sinks. A failing screen is logged and the rest still run.
/// </summary>
public static class UiScreenshotter
{
    public static void CaptureAll(string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        Capture(outputDirectory, "home", () => Shown(new HomeWindow()));
        for (var section = 0; section <= SettingsWindow.LicenseSection; section++)
        {
            var index = section;
            Capture(outputDirectory, $"settings-{index}", () =>
            {
                var window = new SettingsWindow();
                window.SelectSection(index);
                return Shown(window);
            });
        }
        Capture(outputDirectory, "history", () => Shown(new HistoryWindow()));
        for (var step = 0; step <= 4; step++)
        {
            var index = step;
            Capture(outputDirectory, $"onboarding-{index}", () =>
            {
                var window = Shown(new OnboardingWindow());
                window.ForceStepForScreenshot(index);
                return window;
            });
        }
        // The pill shows itself on a state change, parked off-screen in screenshot mode.
        foreach (var state in new[] { SessionVisualState.Starting, SessionVisualState.Listening, SessionVisualState.Writing, SessionVisualState.Done })
        {
            Capture(outputDirectory, $"pill-{state.ToString().ToLowerInvariant()}", () =>
            {
                var pill = new PillWindow(App.Current.Settings);
                // Done only restyles a badge that is already showing.
                if (state == SessionVisualState.Done) pill.SetState(SessionVisualState.Writing, null);
                pill.SetState(state, null);
                return pill;
            });
        }
        Capture(outputDirectory, "pill-preview", () =>
        {
            var pill = new PillWindow(App.Current.Settings);
            pill.SetState(SessionVisualState.Listening, null);
            pill.ShowPreview("I'd like a cup of tea, please.");
            return pill;
        });
        Capture(outputDirectory, "pill-error", () =>
        {
            var pill = new PillWindow(App.Current.Settings);
            pill.ShowError("Microphone unavailable");
            return pill;
        });
        FileLog.Info("uiscreens written to " + outputDirectory);
    }

    private static T Shown<T>(T window) where T : Window
    {
        window.Show();
        return window;
    }

    private static void Capture(string directory, string name, Func<Window> open)
    {
        Window? window = null;
        try
        {
            window = open();
            // Runs Loaded handlers and layout before rendering.
            window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            // The window's first visual is its background border, sized to the client area.
            var root = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
            var dpi = VisualTreeHelper.GetDpi(window);
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY)),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(directory, name + ".png"));
            encoder.Save(file);
        }
        catch (Exception ex)
        {
            FileLog.Warn($"uiscreens {name} failed: {ex.Message}");
        }
        finally
        {
            try { window?.Close(); }
            catch (Exception ex) { FileLog.Warn($"uiscreens {name} close failed: {ex.Message}"); }
        }
    }
}
