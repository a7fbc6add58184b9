/*
 * Starts and stops the WPF application. Startup runs a fixed list of critical and optional phases
 * through StartupCoordinator; each phase relies on fields set by the phases listed before it.
 * Session events reach the pill, home window and tray through the dispatcher. Model switches and
 * microphone or language changes share one semaphore and use revision counters, so a newer request
 * makes an older one that is still waiting give up. Command-line flags can also select acceptance
 * runs or one of three special modes: a delivery-check sink window, a delivery self-test, or UI
 * screenshots. Shutdown can come through QuitApp or OnExit, and interlocked flags make each
 * disposal sweep run only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using CytaNia.App.Services;
using CytaNia.App.Services.Licensing;
using CytaNia.App.Services.Models;
using CytaNia.App.Services.Startup;
using CytaNia.App.Services.Telemetry;
using CytaNia.App.Windows;
using CytaNia.Core.History;
using CytaNia.Core.Licensing;
using CytaNia.Core.Settings;

namespace CytaNia.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null in special modes, where no tray is created; UpdateTrayIcon returns early when it
    /// is null.
    /// </summary>
    private TaskbarIcon _tray;
    /// <summary>
    /// The window fields are created on demand by the Show methods and reset to null when the
    /// window closes, so the next request builds a fresh window.
    /// </summary>
    private HomeWindow _home;
    private PillWindow _pill;
    private SettingsWindow _settingsWindow;
    private HistoryWindow _historyWindow;
    private OnboardingWindow _onboarding;
    private CrashReporter _crashReporter;
    /// <summary>
    /// Tray icons loaded from disk, keyed by file name without regard to case, so each file is read
    /// at most once. DisposeShell disposes and clears them.
    /// </summary>
    private readonly Dictionary<string, System.Drawing.Icon> _trayIcons =
        new(StringComparer.OrdinalIgnoreCase);
    private AppThemeService _appTheme = null!;
    private StartupCoordinator _startup = null!;
    private string[] _startupArgs = [];
    /// <summary>
    /// Set by TryRunSpecialMode. The later phases read it to skip the tray, onboarding, engine,
    /// telemetry, updates, licensing and maintenance.
    /// </summary>
    private bool _specialMode;
    private bool _acceptanceMode;
    /// <summary>
    /// Can only be true when --ui-acceptance is also present.
    /// </summary>
    private bool _acceptanceFixtures;
    /// <summary>
    /// True while the onboarding window is open. StartInitialModelReadiness reads it to skip the
    /// automatic engine start.
    /// </summary>
    private bool _onboardingActive;
    /// <summary>
    /// These two values are captured before ComposeServices calls SaveSettings, which overwrites
    /// LastRunVersion. StartTelemetry later uses them to choose which events to send.
    /// </summary>
    private bool _wasFreshInstall;
    private string? _previousVersion;
    /// <summary>
    /// Allows one holder at a time. Model activation and engine input reconfiguration both take it,
    /// so the two never touch the engine at the same moment.
    /// </summary>
    private readonly SemaphoreSlim _modelActivationGate = new(1, 1);
    private readonly ModelActivationRequestTracker _modelActivationRequests = new();
    /// <summary>
    /// Every session state change gets the next number here. The applied counter records the
    /// highest number already shown, so a stale update queued on the dispatcher is dropped.
    /// </summary>
    private long _sessionStateRevision;
    private long _appliedSessionStateRevision;
    private long _engineInputRevision;
    /// <summary>
    /// Used as one-shot flags through Interlocked.Exchange, where 0 means not yet and 1 means
    /// already done.
    /// </summary>
    private int _quitRequested;
    private int _servicesDisposed;
    private int _shellDisposed;

    /// <summary>
    /// These services are assigned in ComposeServices during the Settings phase and remain null
    /// until then, despite the null! initializers.
    /// </summary>
    public SettingsStore SettingsStore { get; private set; } = null!;
    public AppSettings Settings { get; private set; } = null!;
    public SoundService Sounds { get; private set; } = null!;
    public TriggerService Triggers { get; private set; } = null!;
    public HistoryStore History { get; private set; } = null!;
    public SessionCoordinator Session { get; private set; } = null!;
    public TelemetryService Telemetry { get; private set; } = null!;
    public ModelService Models { get; private set; } = null!;
    public ModelReadinessCoordinator ModelReadiness { get; private set; } = null!;
    public UpdateService Updates { get; private set; } = null!;
    public LicenseTokenStore LicenseTokens { get; private set; } = null!;
    public LicenseActivationClient LicenseClient { get; private set; } = null!;
    public EntitlementService Entitlements { get; private set; } = null!;
    /// <summary>
    /// Hides the base property and casts it, so callers get this class's services without casting.
    /// </summary>
    public new static App Current => (App)System.Windows.Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _startupArgs = e.Args;
        // Both flags need an exact, case-insensitive match of the whole argument. For example,
        // "--UI-Acceptance" matches but "--ui-acceptance=1" does not.
        _acceptanceMode = Array.Exists(
            e.Args,
            argument => string.Equals(
                argument,
                "--ui-acceptance",
                StringComparison.OrdinalIgnoreCase));
        _acceptanceFixtures = _acceptanceMode && Array.Exists(
            e.Args,
            argument => string.Equals(
                argument,
                "--ui-fixtures",
                StringComparison.OrdinalIgnoreCase));
        // The log path is passed as a lambda, so it is read when a report is written, after
        // InitializePaths has created the folders.
        _crashReporter = new CrashReporter(this, () => DataPaths.Logs);
        // Order matters here. ComposeServices reads DataPaths prepared by InitializePaths,
        // BuildShell subscribes to the Session built by ComposeServices, and the later phases read
        // _specialMode, which BuildShell sets.
        _startup = new StartupCoordinator(
        [
            StartupStep.Critical(StartupPhase.Paths, _ => RunSync(InitializePaths)),
            StartupStep.Critical(StartupPhase.Settings, _ => RunSync(ComposeServices)),
            StartupStep.Critical(StartupPhase.Shell, _ => RunSync(BuildShell)),
            StartupStep.Critical(StartupPhase.Tray, _ =>
            {
                if (!_specialMode) CreateTray();
                return Task.CompletedTask;
            }),
            StartupStep.Critical(StartupPhase.Trigger, _ => RunSync(ShowInitialExperience)),
            StartupStep.Critical(
                StartupPhase.ModelReadiness,
                _ => RunSync(StartInitialModelReadiness)),
            StartupStep.Optional(StartupPhase.Telemetry, _ => RunSync(StartTelemetry)),
            StartupStep.Optional(StartupPhase.Updates, ct =>
                !_specialMode && !_acceptanceMode
                    ? Updates.CheckAndStageAsync()
                    : Task.CompletedTask),
            StartupStep.Optional(StartupPhase.Licensing, _ =>
            {
                if (!_specialMode && !_acceptanceMode) BeginLegacyLicenseMigration();
                return Task.CompletedTask;
            }),
            StartupStep.Optional(StartupPhase.Maintenance, _ => RunMaintenanceAsync()),
        ]);
        // This handler only logs, so each status change leaves a trace in the file log.
        _startup.Changed += snapshot =>
        {
            FileLog.Info($"startup status={snapshot.Status} phase={snapshot.Phase} message={snapshot.Message}");
        };
        // Not awaited, so OnStartup returns and the WPF message loop keeps running while the
        // phases proceed.
        _ = RunStartupAsync();
    }

    /// <summary>
    /// Waits for the coordinator's outcome. A failed outcome is logged, sent to the crash reporter
    /// when it carries an exception, shown to the user, and ends the process with exit code 1.
    /// Optional-phase failures are handled separately and never stop the app.
    /// </summary>
    private async Task RunStartupAsync()
    {
        var outcome = await _startup.RunAsync();
        if (outcome.Status == StartupStatus.Failed)
        {
            if (outcome.Exception != null)
            {
                FileLog.Error($"startup failed at {outcome.Phase}", outcome.Exception);
                _crashReporter?.Report(outcome.Exception, $"Startup phase {outcome.Phase}");
            }
            ShowStartupFailure(outcome.Message);
            Shutdown(1);
            return;
        }
        _ = LogOptionalStartupFailuresAsync();
    }

    private async Task LogOptionalStartupFailuresAsync()
    {
        // Let background optional work settle before reporting.
        await _startup.WaitForOptionalServicesAsync();
        // Optional failures are only written as warnings; the app keeps running without that
        // service.
        foreach (var failure in _startup.OptionalFailures)
        {
            FileLog.Warn($"optional startup service {failure.Phase} failed: {failure.Exception.Message}");
        }
    }

    /// <summary>
    /// Fits a synchronous action into the task-returning shape a startup step needs. Because the
    /// method is not async, an exception from the action is thrown at the call instead of being
    /// stored in a returned task.
    /// </summary>
    private static Task RunSync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    // Create the data directories before invoking lower-level services.
    private void InitializePaths()
    {
        DataPaths.EnsureCreated();
        FileLog.Info("start v" + AppVersion + " args=" + string.Join(' ', _startupArgs));
    }

    /// <summary>
    /// Loads settings from the three candidate files, fixes identity values, builds every runtime
    /// service, and saves once at the end. Later phases and UI handlers depend on all of these
    /// properties being set.
    /// </summary>
    private void ComposeServices()
    {
        SettingsStore = new SettingsStore(
            DataPaths.SettingsFile,
            DataPaths.V3SettingsFile,
            DataPaths.LegacySettingsFile);
        Settings = SettingsStore.Load();
        _wasFreshInstall = Settings.IsFreshInstall;
        _previousVersion = Settings.LastRunVersion;
        // The install id is generated only once; the SaveSettings call at the end of this method
        // persists it.
        if (string.IsNullOrEmpty(Settings.TelemetryInstallId))
            Settings.TelemetryInstallId = Guid.NewGuid().ToString();
        // Migrate the machine-bound values across a changed fingerprint so a
        // stored license still verifies.
        var currentMachine = CytaNia.Platform.Identity.MachineIdentity.Hash();
        // The ??= keeps the first previous hash if the fingerprint changes more than once. For
        // example, if the stored hash is A and the machine now reports B, A is kept as the legacy
        // value and B becomes current. If the machine later reports C, A is still the legacy
        // value.
        if (!string.IsNullOrEmpty(Settings.MachineIdHash) &&
            !Settings.MachineIdHash.Equals(currentMachine, StringComparison.OrdinalIgnoreCase))
            Settings.LegacyMachineIdHash ??= Settings.MachineIdHash;
        Settings.MachineIdHash = currentMachine;
        // The token store and the activation client read MachineIdHash through a lambda, so they
        // always see the current value rather than a copy taken here.
        LicenseTokens = new LicenseTokenStore(
            DataPaths.LicenseFile,
            new LicenseVerifier("HPsdubS5phJjnNH9CuHQR3/h6KyDaZ4nn+7h/n3mWGk="),
            () => Settings.MachineIdHash);
        LicenseClient = new LicenseActivationClient(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            LicenseTokens,
            () => Settings.MachineIdHash);
        Entitlements = new EntitlementService();
        Sounds = new SoundService { Enabled = Settings.Sounds.Enabled, Volume = Settings.Sounds.Volume };
        History = new HistoryStore(DataPaths.History);
        // Must run after History is created, because it reads and appends to that store.
        SeedAcceptanceHistoryIfRequested();
        Triggers = new TriggerService();
        // The license check is a delegate, so each dictation re-evaluates it and a new activation
        // takes effect without rebuilding the session.
        Session = new SessionCoordinator(Triggers, Sounds, History, Settings,
            () => LicenseNow().CanDictate);
        Models = new ModelService();
        ModelReadiness = new ModelReadinessCoordinator(Models);
        Updates = new UpdateService();
        Telemetry = new TelemetryService(
            Settings.TelemetryInstallId,
            AppVersion,
            () => Settings.TelemetryEnabled,
            () => LicenseNow().Kind switch
            {
                LicenseKind.Expired => "trial_expired",
                LicenseKind.Licensed => "licensed",
                _ => "trial",
            },
            () => Settings,
            new TelemetrySpool(DataPaths.TelemetrySpoolFile),
            new HttpTelemetryTransport(new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, "https://dictation.example/api/t/"),
            CytaNia.Platform.Diagnostics.DeviceProfile.Collect);
        LicenseNow();
        // Persists the install id, the machine hash and the current version in one write.
        SaveSettings();
    }

    /// <summary>
    /// Adds three sample entries only when fixtures were requested and the history is empty, so
    /// rerunning against the same profile adds nothing more. The timestamps are three, two and one
    /// minutes in the past, which keeps their order fixed.
    /// </summary>
    private void SeedAcceptanceHistoryIfRequested()
    {
        if (!_acceptanceFixtures || History.Recent(1).Count > 0)
        {
            return;
        }
        var now = DateTimeOffset.Now;
        History.Append("Notepad", "CytaNia keeps this synthetic acceptance entry only inside the isolated test profile.", 3100, now.AddMinutes(-3));
        History.Append("Windows Terminal", "Exact spacing, punctuation — and Unicode café 中文 — remain intact.", 2400, now.AddMinutes(-2));
        History.Append("CytaNia", "Search, copy, pin, and delete controls have stable accessible names.", 2200, now.AddMinutes(-1));
    }

    private void BuildShell()
    {
        // The theme is applied before the special-mode check, so the special-mode windows are
        // themed too.
        CytaNia.TriggerPicker.ThemeManager.ApplyAuto(CytaNia.TriggerPicker.AppTheme.System);
        _appTheme = new AppThemeService();
        if (TryRunSpecialMode())
        {
            return;
        }

        // State changes go through QueueSessionState, which orders them. The other handlers
        // marshal to the dispatcher themselves and use ?. because the windows may not exist yet.
        Session.StateChanged += QueueSessionState;
        Session.LevelChanged += l => _pill?.PushLevel(l);
        Session.PreviewChanged += t =>
            Dispatcher.BeginInvoke(new Action(() => _pill?.ShowPreview(t)));
        Session.EngineChanged += () => Dispatcher.BeginInvoke(new Action(() => _home?.RefreshStatus()));
        // Telemetry marks the dictation as verified only when delivery reports InsertedVerified.
        Session.TextDelivered += (text, audio, decode, d) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _home?.NotifyDelivered(text, decode, d);
            Telemetry.TrackDictation(audio.TotalSeconds, decode, Settings.Tier.ToString(),
                d == DeliveryStatus.InsertedVerified);
        }));
        Session.Faulted += m => Dispatcher.BeginInvoke(new Action(() =>
        {
            _pill?.ShowError(m);
            // The license section is chosen by matching the fault message text, so a change to
            // that wording would stop the redirect.
            if (m.Contains("free trial has ended", StringComparison.OrdinalIgnoreCase))
                ShowSettingsSection(SettingsWindow.LicenseSection);
        }));
        // The pill is created last, after the handlers are attached. Events raised before this
        // line find _pill null and are ignored.
        _pill = new PillWindow(Settings);
    }

    private bool TryRunSpecialMode()
    {
        if (_startupArgs.Contains("--sinkwindow"))
        {
            _specialMode = true;
            RunSinkWindow(_startupArgs.SkipWhile(argument => argument != "--sinkwindow").Skip(1).First());
            return true;
        }

        if (_startupArgs.Contains("--delivertest"))
        {
            _specialMode = true;
            RunDeliveryTest(_startupArgs.SkipWhile(
                argument => argument != "--delivertest").Skip(1).FirstOrDefault());
            return true;
        }

        if (!_startupArgs.Contains("--uiscreens"))
        {
            return false;
        }

        _specialMode = true;
        ScreenshotMode = true;
        UiScreenshotter.CaptureAll(_startupArgs
            .SkipWhile(argument => argument != "--uiscreens")
            .Skip(1)
            .FirstOrDefault() ?? Path.Combine(DataPaths.Logs, "uiscreens"));
        Shutdown();
        return true;
    }

    /// <summary>
    /// Shows onboarding when either completion flag is unset. In that case triggers are not started
    /// here; OnOnboardingFinished starts them later.
    /// </summary>
    private void ShowInitialExperience()
    {
        if (_specialMode)
        {
            return;
        }

        if (!Settings.OnboardingCompleted || !Settings.WelcomeToV3Shown)
        {
            _onboardingActive = true;
            _onboarding = new OnboardingWindow();
            _onboarding.Closed += (_, _) =>
            {
                _onboarding = null;
                _onboardingActive = false;
            };
            _onboarding.Show();
        }
        else
        {
            if (!_acceptanceMode)
            {
                // Start triggers early so the hotkey works even before the engine is ready.
                Triggers.Start(Settings.Trigger);
            }

            // With --tray the app starts without a visible window, reachable only from the tray
            // icon.
            if (!_startupArgs.Contains("--tray"))
            {
                ShowHome();
            }
        }
    }

    private void StartInitialModelReadiness()
    {
        // Onboarding, acceptance and special modes all skip the automatic engine start.
        if (!_specialMode && !_acceptanceMode && !_onboardingActive)
        {
            StartEngineInBackground();
        }
    }

    private void StartTelemetry()
    {
        // A fresh install sends first_run and trial_started. Otherwise a changed version sends
        // app_updated; for example, a previous version of "3.2.0" against AppVersion "3.3.0" sends
        // from=3.2.0 and to=3.3.0. A blank previous version sends neither.
        if (_specialMode || _acceptanceMode) return;
        Telemetry.Start();
        if (_wasFreshInstall)
        {
            Telemetry.Event("first_run");
            Telemetry.Event("trial_started");
        }
        else if (!string.IsNullOrWhiteSpace(_previousVersion) &&
            !_previousVersion.Equals(AppVersion, StringComparison.OrdinalIgnoreCase))
        {
            Telemetry.Event("app_updated", new { from = _previousVersion, to = AppVersion });
        }
    }

    // Runs off the critical UI path. Its failure cannot block dictation.
    private Task RunMaintenanceAsync()
    {
        // Pruning runs on the thread pool and only when history is enabled, using the configured
        // retention in days.
        if (_specialMode || !Settings.History.Enabled) return Task.CompletedTask;
        return Task.Run(() => History.Prune(Settings.History.RetentionDays));
    }

    /// <summary>
    /// Any exception from the message box is swallowed, so reporting a startup failure never
    /// throws.
    /// </summary>
    private static void ShowStartupFailure(string message)
    {
        try
        {
            System.Windows.MessageBox.Show(
                message + "\n\nPlease restart CytaNia. If it happens again, "
                + "send the newest file from the Logs folder to support.",
                "CytaNia could not start",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception)
        {
            // The failed startup path may have no usable WPF dispatcher.
        }
    }

    /// <summary>
    /// The same string is written to the startup log, sent to telemetry, and stored as
    /// LastRunVersion by SaveSettings.
    /// </summary>
    public static string AppVersion => "3.3.0";
    public bool AcceptanceMode => _acceptanceMode;

    internal bool AcceptanceFixtures => _acceptanceFixtures;

    /// <summary>
    /// Static, and set only by the --uiscreens path.
    /// </summary>
    public static bool ScreenshotMode { get; private set; }

    /// <summary>Topmost test window that echoes its TextBox into a file, so the
    /// --delivertest command can read exactly what was pasted into it.</summary>
    private void RunSinkWindow(string outFile)
    {
        // Runs in the subprocess that RunDeliveryTest launches. Every 250 ms the TextBox content
        // overwrites the output file, and a failed write is ignored so the next tick tries again.
        var w = new System.Windows.Window
        {
            Title = "CytaNia delivery check",
            Width = 420,
            Height = 170,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            Topmost = true,
        };
        var box = new System.Windows.Controls.TextBox { FontSize = 15, Margin = new System.Windows.Thickness(14), AcceptsReturn = true };
        w.Content = box;
        w.Loaded += (_, _) => box.Focus();
        w.Show();
        w.Activate();
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(250)
        };
        var ticks = 0;
        timer.Tick += (_, _) =>
        {
            try { System.IO.File.WriteAllText(outFile, box.Text); } catch (Exception) { }
            // The post-increment check passes on the 33rd tick, so the sink lives for about 33 ×
            // 250 ms = 8.25 s and then shuts its own process down.
            if (++ticks > 32) { timer.Stop(); Shutdown(); }
        };
        timer.Start();
    }

    /// <summary>Self-test: subprocess WPF sink window, canned receipt delivered
    /// through DeliveryService (clipboard-restore fallback), outcome logged.</summary>
    private void RunDeliveryTest(string sinkFile)
    {
        // The sink file defaults to a file in the Logs folder when no path follows --delivertest.
        sinkFile ??= System.IO.Path.Combine(DataPaths.Logs, "delivertest-sink.txt");
        Triggers.Start(Settings.Trigger);
        // The test runs on a pool thread, so its sleeps and polling never block the dispatcher.
        // Clipboard access is marshaled with Dispatcher.Invoke because the WPF clipboard needs the
        // STA UI thread.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Relaunches this same executable with --sinkwindow and the sink path, which makes
                // the child run RunSinkWindow.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.Environment.ProcessPath,
                    UseShellExecute = false,
                };
                psi.ArgumentList.Add("--sinkwindow");
                psi.ArgumentList.Add(sinkFile);
                var sink = System.Diagnostics.Process.Start(psi)!;
                var pid = (uint)sink.Id;
                // Wait for the sink window to actually take focus (a helper
                // subprocess can't steal it passively, but retry until it does).
                var sinkHwnd = System.IntPtr.Zero;
                // Polls up to 40 times at 150 ms, about 6 s, for the foreground window to belong
                // to the sink process. On attempts 8, 16 and 24 it tries to bring the window
                // forward by its title.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    System.Threading.Thread.Sleep(150);
                    var fg = NativeMethods.GetForegroundWindow();
                    NativeMethods.GetWindowThreadProcessId(fg, out var foregroundPid);
                    if (foregroundPid == pid) { sinkHwnd = fg; break; }
                    if (attempt is 8 or 16 or 24)
                    {
                        var sinkWindow = NativeMethods.FindWindow(null, "CytaNia delivery check");
                        if (sinkWindow != System.IntPtr.Zero)
                        {
                            // Alt trick allows this process to take the foreground.
                            NativeMethods.INPUT[] alt =
                            [
                                new() { type = NativeMethods.InputKeyboard, U = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = 0x12 } } },
                                new() { type = NativeMethods.InputKeyboard, U = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wVk = 0x12, dwFlags = NativeMethods.KeyEventFlagKeyUp } } },
                            ];
                            NativeMethods.SendInput(2u, alt, Marshal.SizeOf<NativeMethods.INPUT>());
                            NativeMethods.SetForegroundWindow(sinkWindow);
                        }
                    }
                }
                if (sinkHwnd == System.IntPtr.Zero)
                {
                    // Inserting anywhere would be wrong (and dangerous) — refuse.
                    CytaNia.App.Services.FileLog.Info("DELIVERTEST result=NO_FOCUS (sink window never came to foreground; refused to paste anywhere else)");
                    try { sink.Kill(); } catch (System.Exception) { }
                    Dispatcher.BeginInvoke(new System.Action(Shutdown));
                    return;
                }
                // The clipboard is seeded with a known value before delivery. Afterwards the
                // clipboard is compared with the delivered sentence and the result is logged as
                // recoveryClipboardExact.
                Dispatcher.Invoke(() => System.Windows.Clipboard.SetText("previous-clipboard-value"));
                var target = new CytaNia.App.Services.FocusTarget(
                    sinkHwnd, "CytaNia-sink", "", "",
                    CytaNia.App.Services.TargetClass.Standard,
                    0u, 0, 0L, 0u);
                var delivery = new CytaNia.App.Services.DeliveryService(() => Triggers.MessageWindowHandle);
                var result = delivery.BeginSession(target).Deliver("Delivery path verified — the quick brown fox, 1 2 3.");
                // The sink writes every 250 ms, so this pause leaves time for several writes
                // before the file is read.
                System.Threading.Thread.Sleep(1200); // settle: clipboard restore
                var pasted = "";
                try { pasted = System.IO.File.ReadAllText(sinkFile); } catch (System.Exception) { }
                var clip = "";
                Dispatcher.Invoke(() =>
                {
                    try { clip = System.Windows.Clipboard.GetText(); } catch (System.Exception) { }
                });
                // This passes when the phrase appears anywhere in the sink text, so surrounding
                // characters do not fail it.
                var textOk = pasted.Contains("quick brown fox");
                var clipOk = clip == "Delivery path verified — the quick brown fox, 1 2 3.";
                CytaNia.App.Services.FileLog.Info($"DELIVERTEST outcome={result.Status} textOk={textOk} recoveryClipboardExact={clipOk} chars={pasted.Length}");
                try { sink.Kill(); } catch (System.Exception) { }
            }
            catch (System.Exception ex)
            {
                CytaNia.App.Services.FileLog.Error("DELIVERTEST failed", ex);
            }
            // Reached after both success and an exception. The no-focus branch returns earlier and
            // schedules its own shutdown.
            Dispatcher.BeginInvoke(new System.Action(Shutdown));
        });
    }

    /// <summary>
    /// Evaluated fresh on every call from the current settings and the verified token; nothing is
    /// cached here.
    /// </summary>
    public LicenseState LicenseNow()
        => Entitlements.Evaluate(Settings, LicenseTokens.LoadVerified());

    /// <summary>
    /// Runs only when a legacy key exists and no verified token is valid. A failed exchange is
    /// logged and the key is kept, so the next startup tries again. On success, clearing the key
    /// and saving happen on the dispatcher.
    /// </summary>
    private void BeginLegacyLicenseMigration()
    {
        var legacyKey = Settings.LegacyActivationKey;
        if (string.IsNullOrWhiteSpace(legacyKey) || LicenseTokens.LoadVerified().IsValid)
            return;
        _ = Task.Run(async () =>
        {
            var result = await LicenseClient.ActivateAsync(legacyKey).ConfigureAwait(false);
            if (!result.Success)
            {
                FileLog.Warn($"legacy license exchange deferred: {result.Outcome}");
                return;
            }
            await Dispatcher.InvokeAsync(() =>
            {
                Settings.LegacyActivationKey = null;
                Settings.LegacyKeyMigrationStartedAtUnix = 0;
                SaveSettings();
                Telemetry.Event("license_activated", new { licensed = true });
                _home?.RefreshStatus();
            });
        });
    }

    /// <summary>
    /// Ensures the configured tier is ready, then refreshes the home window. The whenDone callback
    /// gets true only when the final phase is Ready, and false on any other phase or an exception.
    /// It runs on a pool thread, not the dispatcher.
    /// </summary>
    public void StartEngineInBackground(Action<bool>? whenDone = null)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await EnsureModelReadyAsync(Settings.Tier).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => _home?.RefreshStatus());
                whenDone?.Invoke(result.Phase == ModelReadinessPhase.Ready);
            }
            catch (System.Exception ex)
            {
                CytaNia.App.Services.FileLog.Error("engine init failed", ex);
                await Dispatcher.InvokeAsync(() =>
                    _home?.ShowStatus("We hit a snag getting your voice model ready. Open Settings to retry."));
                whenDone?.Invoke(false);
            }
        });
    }

    /// <summary>
    /// Registers the request before awaiting readiness, so a later call for any tier makes this one
    /// stale. After readiness it takes the gate, checks again, and lets engine initialization poll
    /// the same check. For example, if tier A is chosen and then tier B, and A's download finishes
    /// first, A returns a Cancelled snapshot and only B sets Settings.Tier.
    /// </summary>
    public async Task<ModelReadinessSnapshot> EnsureModelReadyAsync(
        ModelTier tier,
        CancellationToken cancellationToken = default)
    {
        var request = _modelActivationRequests.Begin(tier);
        var result = await ModelReadiness.EnsureReadyAsync(tier, cancellationToken)
            .ConfigureAwait(false);
        // A result that is not Ready is returned without taking the gate, so a failed or cancelled
        // download never waits behind another activation.
        if (result.Phase != ModelReadinessPhase.Ready)
        {
            return result;
        }

        await _modelActivationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_modelActivationRequests.IsCurrent(request))
            {
                return SupersededModelResult(result);
            }

            var activated = await Task.Run(
                () => Session.TryInitializeEngine(
                    Models.PathFor(tier),
                    () => _modelActivationRequests.IsCurrent(request)),
                cancellationToken).ConfigureAwait(false);
            // Both a failed activation and a request made stale during initialization return the
            // superseded result, and in both cases Settings.Tier keeps its previous value.
            if (!activated || !_modelActivationRequests.IsCurrent(request))
            {
                return SupersededModelResult(result);
            }

            Settings.Tier = tier;
            Session.ApplySettings(Settings);
            return result;
        }
        finally
        {
            _modelActivationGate.Release();
        }
    }

    public async Task<(bool Success, string? Error)> TryApplyEngineInputSettingsAsync(
        int microphoneDeviceNumber,
        string language,
        CancellationToken cancellationToken = default)
    {
        // The revision is taken before waiting on the gate, so later calls invalidate earlier ones
        // that are still queued. For example, calls 1 and 2 arrive while a model switch holds the
        // gate; when call 1 gets it, the revision reads 2, and call 1 returns the "replaced"
        // message.
        var revision = Interlocked.Increment(ref _engineInputRevision);
        await _modelActivationGate.WaitAsync(cancellationToken);
        try
        {
            if (revision != Volatile.Read(ref _engineInputRevision))
                return (false, "A newer microphone or language choice replaced this request.");
            var modelPath = Models.PathFor(Settings.Tier);
            var reconfigured = await Task.Run(
                () => Session.TryReconfigureEngine(
                    modelPath,
                    language,
                    microphoneDeviceNumber,
                    () => revision == Volatile.Read(ref _engineInputRevision)),
                cancellationToken);
            if (!reconfigured || revision != Volatile.Read(ref _engineInputRevision))
                return (false, "A newer microphone or language choice replaced this request.");
            // The settings fields change only after the engine accepts the new input, so after any
            // failure or cancellation they still hold the previous values.
            Settings.MicrophoneDeviceNumber = microphoneDeviceNumber;
            Settings.Language = language;
            Session.ApplySettings(Settings);
            SaveSettings();
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            return (false, "The microphone or language change was cancelled.");
        }
        catch (System.Exception ex)
        {
            FileLog.Error("engine input setting change failed; previous configuration retained", ex);
            return (false, "That choice could not start the voice engine. Your previous working setting was kept.");
        }
        finally
        {
            _modelActivationGate.Release();
        }
    }

    /// <summary>
    /// Copies the snapshot but reports Cancelled, with retry and cancel both disabled, because a
    /// newer request now owns the outcome.
    /// </summary>
    private static ModelReadinessSnapshot SupersededModelResult(
        ModelReadinessSnapshot result)
    {
        return result with
        {
            Phase = ModelReadinessPhase.Cancelled,
            Message = "A newer voice model choice replaced this request.",
            CanRetry = false,
            CanCancel = false,
        };
    }

    /// <summary>
    /// Sends one state to the pill, the home window and the tray icon, in that order.
    /// </summary>
    private void OnSessionState(SessionVisualState s, string detail)
    {
        _pill?.SetState(s, detail);
        _home?.SetSessionState(s);
        UpdateTrayIcon(s);
    }

    /// <summary>
    /// On the UI thread the update is applied at once; otherwise it is posted. The local function
    /// captures its own revision and skips if an equal or newer one was already applied. For
    /// example, if revision 6 runs on the UI thread before posted revision 5 executes, revision 5
    /// is dropped.
    /// </summary>
    private void QueueSessionState(SessionVisualState s, string detail)
    {
        var revision = Interlocked.Increment(ref _sessionStateRevision);
        if (Dispatcher.CheckAccess())
        {
            ApplyQueuedSessionState();
            return;
        }
        Dispatcher.BeginInvoke(new Action(ApplyQueuedSessionState));

        void ApplyQueuedSessionState()
        {
            if (revision <= Volatile.Read(ref _appliedSessionStateRevision))
            {
                return;
            }
            Volatile.Write(ref _appliedSessionStateRevision, revision);
            OnSessionState(s, detail);
        }
    }

    private void CreateTray()
    {
        // The tray starts with the "ready" tooltip and Idle icon. Left-clicking it opens the home
        // window, the same as the first menu item.
        _tray = new TaskbarIcon { ToolTipText = "CytaNia — ready", ContextMenu = BuildTrayMenu() };
        _tray.ForceCreate(false);
        UpdateTrayIcon(SessionVisualState.Idle);
        _tray.TrayLeftMouseUp += (_, _) => ShowHome();
    }

    private ContextMenu BuildTrayMenu()
    {
        var menu = new ContextMenu();
        Add("Open CytaNia", ShowHome);
        Add("Dictation history", ShowHistory);
        Add("Settings", ShowSettings);
        menu.Items.Add(new Separator());
        Add("Quit CytaNia", QuitApp);
        return menu;

        // The local helper adds to the menu being built, so item order follows the call order
        // above.
        void Add(string header, System.Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    // Monochrome tray glyph that follows the taskbar background.
    private void UpdateTrayIcon(SessionVisualState state)
    {
        // Starting and Listening share the listening glyph, and the taskbar theme picks light or
        // dark, which gives four icon files. A loaded icon is cloned so the cached copy survives
        // disposal of the stream and the original. A missing file caches nothing and leaves the
        // icon unchanged, but the tooltip still updates. Any failure is logged and not thrown.
        if (_tray is null) return;
        try
        {
            var listening = state
                is SessionVisualState.Starting
                or SessionVisualState.Listening;
            var name = IsTaskbarLight()
                ? (listening ? "tray-light-listening.ico" : "tray-light.ico")
                : (listening ? "tray-dark-listening.ico" : "tray-dark.ico");
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", name);
            if (!_trayIcons.TryGetValue(name, out var loaded) && File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                using (var native = new System.Drawing.Icon(stream))
                    loaded = (System.Drawing.Icon)native.Clone();
                _trayIcons[name] = loaded;
            }
            if (loaded is not null) _tray.Icon = loaded;
            _tray.ToolTipText = state switch
            {
                SessionVisualState.Starting => "CytaNia — starting",
                SessionVisualState.Listening => "CytaNia — listening",
                SessionVisualState.Writing => "CytaNia — writing",
                SessionVisualState.Error => "CytaNia — needs attention",
                _ => "CytaNia — ready",
            };
        }
        catch (System.Exception ex)
        {
            FileLog.Warn("tray icon update failed: " + ex.Message);
        }
    }

    /// <summary>True when the taskbar background is light (the system-theme
    /// value the Windows taskbar itself uses).</summary>
    private static bool IsTaskbarLight()
    {
        // Returns true only when the registry value is the integer 1. A missing value yields the
        // default 0, and a missing key, a non-integer value or a read error all count as dark.
        try
        {
            var value = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme", 0);
            return value is int light && light == 1;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    public void ShowHome()
    {
        // An existing window is reused. Setting WindowState to Normal restores it if it was
        // minimized.
        if (_home is null)
        {
            _home = new HomeWindow();
            _home.Closed += (_, _) => _home = null;
        }
        _home.Show();
        _home.Activate();
        _home.WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Section 0 is the default section.
    /// </summary>
    public void ShowSettings() => ShowSettingsSection(0);

    public void ShowSettingsSection(int section)
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        // The section is selected before Show, so a reused window also switches to the requested
        // section.
        _settingsWindow.SelectSection(section);
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    public void ShowHistory()
    {
        if (_historyWindow is null)
        {
            _historyWindow = new HistoryWindow();
            _historyWindow.Closed += (_, _) => _historyWindow = null;
        }
        _historyWindow.Show();
        _historyWindow.Activate();
    }

    public void RefreshPill() => _pill?.RefreshSettings();
    public void PreviewPill() => _pill?.PreviewPlacement();

    /// <summary>
    /// Sets both onboarding flags, so ShowInitialExperience will skip onboarding on the next start.
    /// Triggers are started here because onboarding skipped starting them, except in acceptance
    /// mode.
    /// </summary>
    public void OnOnboardingFinished()
    {
        Settings.OnboardingCompleted = true;
        Settings.WelcomeToV3Shown = true;
        SaveSettings();
        if (!_acceptanceMode)
        {
            Telemetry.Event("onboarding_completed");
            Triggers.Start(Settings.Trigger);
        }
        ShowHome();
    }

    /// <summary>
    /// Does nothing until ComposeServices has set the store and settings. LastSeenUnix never moves
    /// backwards; for example, if the clock is set an hour back, the stored later value is kept. A
    /// save error is logged and not rethrown.
    /// </summary>
    public void SaveSettings()
    {
        if (SettingsStore is null || Settings is null)
            return;
        try
        {
            Settings.LastSeenUnix = Math.Max(
                Settings.LastSeenUnix,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Settings.LastRunVersion = AppVersion;
            SettingsStore.Save(Settings);
        }
        catch (System.Exception ex)
        {
            CytaNia.App.Services.FileLog.Error("settings save failed", ex);
        }
    }

    /// <summary>
    /// Only the first caller passes the exchange, and later Quit clicks return at once. Triggers
    /// are disabled first so no new dictation starts while the session stops. Disposal and Shutdown
    /// run even if the graceful stop throws.
    /// </summary>
    public async void QuitApp()
    {
        // Tray, Settings and pill Quit can all reenter during long I/O.
        if (Interlocked.Exchange(ref _quitRequested, 1) == 1)
            return;
        FileLog.Info("quit");
        try
        {
            Triggers?.SetEnabled(false);
            if (Session is not null)
            {
                await Session.StopForShutdownAsync(SessionShutdownSequence.GracefulStopTimeout);
            }
        }
        catch (System.Exception ex)
        {
            FileLog.Error("graceful quit stop failed", ex);
        }

        // Dispose runtime services before Application.Shutdown.
        DisposeRuntimeServices();
        DisposeShell();
        Shutdown();
    }

    /// <summary>
    /// After QuitApp this is reached again, but the disposal flags make the second sweep do
    /// nothing. Settings are saved after the services are disposed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Application can call Exit directly, bypassing QuitApp. Runtime
        // surfaces still need one deterministic sweep.
        DisposeRuntimeServices();
        DisposeShell();
        SaveSettings();
        _crashReporter?.Dispose();
        base.OnExit(e);
    }

    private void DisposeRuntimeServices()
    {
        // Triggers are disabled before the session is disposed, and the session is disposed before
        // the triggers, so no trigger can start a session that is being torn down.
        if (Interlocked.Exchange(ref _servicesDisposed, 1) == 1)
            return;

        RunShutdownSteps(
            ("trigger-disable", () => Triggers?.SetEnabled(false)),
            ("session", () => Session?.Dispose()),
            ("triggers", () => Triggers?.Dispose()),
            ("model-readiness", () => ModelReadiness?.Dispose()),
            ("sounds", () => Sounds?.Dispose()),
            ("telemetry", () => Telemetry?.Dispose()));
    }

    private void DisposeShell()
    {
        // Runs once. Cached tray icons are disposed after the tray itself, since the tray may
        // still reference one of them.
        if (Interlocked.Exchange(ref _shellDisposed, 1) == 1)
            return;

        RunShutdownSteps(
            ("theme", () => _appTheme?.Dispose()),
            ("tray", () => _tray?.Dispose()),
            ("tray-icons", () =>
            {
                foreach (var icon in _trayIcons.Values)
                {
                    icon.Dispose();
                }
                _trayIcons.Clear();
            }),
            ("pill", () => _pill?.Close()));
    }

    /// <summary>
    /// Each step is wrapped separately, so a step that throws is logged under its name and the
    /// remaining steps still run.
    /// </summary>
    internal static void RunShutdownSteps(params (string Name, Action Step)[] steps)
    {
        foreach (var (name, step) in steps)
        {
            try
            {
                step();
            }
            catch (System.Exception ex)
            {
                FileLog.Error($"shutdown step {name} failed", ex);
            }
        }
    }
}
