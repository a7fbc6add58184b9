/*
 * Binds the settings controls to App.Current.Settings. LoadValues fills the controls while
 * _loading is true, so their change handlers ignore the fill. After that, OnOptionChanged copies
 * every simple option back, applies it to the session and badge, and saves. Start at login,
 * telemetry, talk button, input, voice model, history and license each get their own handler
 * because they reach the registry, a service or the network. Trigger and readiness events are
 * subscribed on Loaded and removed on Closed only when _hooked shows they were added. Those events
 * are marshalled to the dispatcher because they may arrive on another thread.
 */
using System.Windows;
using System.Windows.Controls;
using CytaNia.App.Controls;
using CytaNia.App.Services;
using CytaNia.App.Services.Models;
using CytaNia.Core.Licensing;
using CytaNia.Core.Models;
using CytaNia.Core.Session;
using CytaNia.Core.Settings;
using CytaNia.Engine.Audio;

namespace CytaNia.App.Windows;

/// <summary>
/// All settings in seven sections; App opens section 5 from History and section 6 when the trial
/// has ended. Simple options are written to the shared settings object and saved at once.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// These are indexes into Sections. HomeWindow opens ModelSection for a retry and
    /// LicenseSection for activation, and the screenshot mode walks every section from 0 to
    /// LicenseSection.
    /// </summary>
    public const int ModelSection = 3;
    public const int LicenseSection = 6;

    /// <summary>True while controls are filled from settings, so their change events save nothing.</summary>
    private bool _loading = true;
    /// <summary>
    /// Set only when Loaded subscribed to the trigger and readiness events. Closed unsubscribes and
    /// cancels a capture only when it is true, so a screenshot-mode window touches neither.
    /// </summary>
    private bool _hooked;
    /// <summary>
    /// Belongs to the preparation started by OnUseModel. It is replaced on each use, and cancelled
    /// by Cancel and on close.
    /// </summary>
    private CancellationTokenSource? _modelCancellation;

    public SettingsWindow()
    {
        InitializeComponent();
        // _loading is cleared only after LoadValues, so controls set from settings here trigger no
        // writes or saves.
        LoadValues();
        _loading = false;
        // The picker is this window's own control, so it is wired even in screenshot mode.
        SettingsTriggerPicker.CandidateChosen += OnPickerCandidateChosen;
        // Screenshots leave devices, hooks and readiness events alone.
        Loaded += (_, _) =>
        {
            if (App.ScreenshotMode) return;
            _hooked = true;
            var triggers = App.Current.Triggers;
            triggers.CaptureCandidateAvailable += OnTriggerCaptured;
            triggers.CaptureProgressChanged += OnCaptureProgress;
            triggers.CaptureCanceled += OnCaptureCanceled;
            triggers.InputObserved += OnInputObserved;
            App.Current.ModelReadiness.Changed += OnModelReadinessChanged;
        };
        Closed += (_, _) =>
        {
            // This cancellation comes before the _hooked check, so any window, hooked or not,
            // stops its pending model preparation on close.
            _modelCancellation?.Cancel();
            if (!_hooked) return;
            var triggers = App.Current.Triggers;
            // Only a capture this window started is cancelled.
            if (CaptureCancelButton.Visibility == Visibility.Visible) triggers.CancelCapture();
            triggers.CaptureCandidateAvailable -= OnTriggerCaptured;
            triggers.CaptureProgressChanged -= OnCaptureProgress;
            triggers.CaptureCanceled -= OnCaptureCanceled;
            triggers.InputObserved -= OnInputObserved;
            App.Current.ModelReadiness.Changed -= OnModelReadinessChanged;
        };
    }

    /// <summary>Shows a section; works before the first Show and on an open window. Out-of-range values are clamped.</summary>
    public void SelectSection(int section)
    {
        // With seven sections, -1 becomes 0 and 9 becomes 6. The license line is re-read because
        // the license may have changed since the window was built.
        Sections.SelectedIndex = Math.Clamp(section, 0, Sections.Items.Count - 1);
        LicenseStateText.Text = DescribeLicense(App.Current.LicenseNow());
    }

    /// <summary>
    /// A trial with TrialDaysLeft 1 reads "Free trial · 1 day left." and with 0 reads "0 days
    /// left." Any other kind shows its own message, or the trial-ended sentence when that message
    /// is blank.
    /// </summary>
    internal static string DescribeLicense(LicenseState state) => state.Kind switch
    {
        LicenseKind.Licensed => state.MaskedKey is null ? "Licensed." : $"Licensed · {state.MaskedKey}",
        LicenseKind.Trial => $"Free trial · {state.TrialDaysLeft} {(state.TrialDaysLeft == 1 ? "day" : "days")} left.",
        _ => string.IsNullOrWhiteSpace(state.Message) ? "Your free trial has ended. Activate a license to keep dictating." : state.Message,
    };

    /// <summary>
    /// 52,428,800 bytes done of 104,857,600 renders as "50% of 100 MB". A download with an unknown
    /// total of 0 falls to the message branch, so it never divides by zero.
    /// </summary>
    internal static string DescribeModel(ModelReadinessSnapshot snapshot) => snapshot.Phase switch
    {
        ModelReadinessPhase.Ready => "Voice model ready on this PC.",
        ModelReadinessPhase.Downloading when snapshot.BytesTotal > 0 =>
            $"Downloading the voice model: {snapshot.BytesDone * 100.0 / snapshot.BytesTotal:F0}% of {snapshot.BytesTotal / 1_048_576.0:F0} MB",
        _ => string.IsNullOrWhiteSpace(snapshot.Message) ? "The voice model has not been checked yet." : snapshot.Message,
    };

    private void LoadValues()
    {
        var settings = App.Current.Settings;
        StartAtLoginCheck.IsChecked = settings.StartAtLogin;
        TelemetryCheck.IsChecked = settings.TelemetryEnabled;
        VoiceCommandsCheck.IsChecked = settings.VoiceCommandsEnabled;
        RemoveFillersCheck.IsChecked = settings.RemoveFillers;
        VersionText.Text = "CytaNia " + App.AppVersion;

        ShowTrigger(settings.Trigger);
        SelectByTag(ActivationModePicker, settings.Trigger.ActivationMode.ToString());

        try
        {
            // If listing devices throws, the picker stays empty and the rest of the form still
            // loads. OnApplyInput then returns early because no device is selected.
            var devices = MicrophoneCapture.ListDevices();
            MicPicker.ItemsSource = devices;
            // If the saved device number is no longer present, the first device is selected; with
            // no devices, the selection is null.
            MicPicker.SelectedItem = devices.FirstOrDefault(d => d.Number == settings.MicrophoneDeviceNumber) ?? devices.FirstOrDefault();
        }
        catch (Exception ex)
        {
            FileLog.Warn("settings microphone list failed: " + ex.Message);
        }
        SelectByTag(LanguagePicker, settings.Language);

        TierPicker.ItemsSource = ModelCatalog.All;
        // A tier missing from the catalog leaves the picker with no selection, and OnUseModel then
        // does nothing.
        TierPicker.SelectedItem = ModelCatalog.All.FirstOrDefault(model => model.Tier == settings.Tier);
        ShowModel(App.Current.ModelReadiness.Current);

        BadgeVisibleCheck.IsChecked = settings.Overlay.ShowWhileListening;
        BadgeStatusCheck.IsChecked = settings.Overlay.ShowStatusText;
        BadgePreviewCheck.IsChecked = settings.Overlay.ShowLivePreview;
        BadgeSizePicker.ItemsSource = Enum.GetValues<OverlaySize>();
        BadgeSizePicker.SelectedItem = settings.Overlay.Size;
        BadgeScaleSlider.Value = settings.Overlay.CustomScale;
        BadgePlacementPicker.ItemsSource = Enum.GetValues<OverlayPlacement>();
        BadgePlacementPicker.SelectedItem = settings.Overlay.Placement;
        SoundsCheck.IsChecked = settings.Sounds.Enabled;
        VolumeSlider.Value = settings.Sounds.Volume;

        HistoryEnabledCheck.IsChecked = settings.History.Enabled;
        // The retention days are matched as text against the picker's tags, so a value with no
        // matching tag leaves the picker empty.
        SelectByTag(RetentionPicker, settings.History.RetentionDays.ToString());
    }

    /// <summary>
    /// The match ignores case, and items that are not ComboBoxItem are skipped. With no match, the
    /// selection is cleared to null.
    /// </summary>
    private static void SelectByTag(ComboBox picker, string tag) =>
        picker.SelectedItem = picker.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals((string)item.Tag, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes every simple option back, applies it to the session and badge, and saves.</summary>
    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var app = App.Current;
        var settings = app.Settings;
        // Composers snapshot these two options, so a change needs fresh composers.
        var composerChanged = settings.VoiceCommandsEnabled != (VoiceCommandsCheck.IsChecked == true)
            || settings.RemoveFillers != (RemoveFillersCheck.IsChecked == true);
        settings.VoiceCommandsEnabled = VoiceCommandsCheck.IsChecked == true;
        settings.RemoveFillers = RemoveFillersCheck.IsChecked == true;
        // The tag text is parsed as a TriggerActivationMode member name. With nothing selected,
        // the stored mode is kept.
        if (ActivationModePicker.SelectedItem is ComboBoxItem { Tag: string mode })
            settings.Trigger.ActivationMode = Enum.Parse<TriggerActivationMode>(mode);
        settings.Overlay.ShowWhileListening = BadgeVisibleCheck.IsChecked == true;
        settings.Overlay.ShowStatusText = BadgeStatusCheck.IsChecked == true;
        settings.Overlay.ShowLivePreview = BadgePreviewCheck.IsChecked == true;
        if (BadgeSizePicker.SelectedItem is OverlaySize size) settings.Overlay.Size = size;
        settings.Overlay.CustomScale = BadgeScaleSlider.Value;
        // The picker is read only when it changed itself: a drag saves a Custom placement the
        // picker does not show, and any other option change would otherwise undo it.
        if (ReferenceEquals(sender, BadgePlacementPicker) && BadgePlacementPicker.SelectedItem is OverlayPlacement placement)
            settings.Overlay.Placement = placement;
        settings.Sounds.Enabled = SoundsCheck.IsChecked == true;
        settings.Sounds.Volume = VolumeSlider.Value;
        settings.History.Enabled = HistoryEnabledCheck.IsChecked == true;
        if (RetentionPicker.SelectedItem is ComboBoxItem { Tag: string days })
            settings.History.RetentionDays = int.Parse(days);
        // Settings reach the session first, then the composers are reset if needed, then the badge
        // is refreshed, and only then is the file saved.
        app.Session.ApplySettings(settings);
        if (composerChanged) app.Session.ResetComposerContexts();
        app.RefreshPill();
        app.SaveSettings();
    }

    // ----- 0 general -------------------------------------------------------

    private void OnStartAtLoginChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var app = App.Current;
        app.Settings.StartAtLogin = StartAtLoginCheck.IsChecked == true;
        // In acceptance mode the registry is left alone, and only the checkbox value is saved.
        if (!app.AcceptanceMode)
        {
            AutostartService.Set(app.Settings.StartAtLogin);
            // Set swallows failures, so the registry is read back.
            app.Settings.StartAtLogin = AutostartService.IsEnabled();
            // Raising _loading around the write keeps the programmatic IsChecked change from
            // re-entering this handler.
            _loading = true;
            StartAtLoginCheck.IsChecked = app.Settings.StartAtLogin;
            _loading = false;
        }
        app.SaveSettings();
    }

    private async void OnTelemetryChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var app = App.Current;
        // The checkbox is disabled during the awaits, so a second toggle cannot start an
        // overlapping opt-in or opt-out.
        TelemetryCheck.IsEnabled = false;
        try
        {
            if (TelemetryCheck.IsChecked == true)
            {
                // The setting comes first: ResumeAfterOptIn restarts collection only when it allows it.
                app.Settings.TelemetryEnabled = true;
                app.Telemetry.ResumeAfterOptIn();
            }
            else
            {
                // The opt-out notice is sent while consent still holds, then consent is withdrawn,
                // which also clears the spool, before the setting is written.
                if (!app.AcceptanceMode)
                {
                    app.Telemetry.Event("telemetry_optout");
                    await app.Telemetry.FlushNowAsync();
                }
                // In acceptance mode no notice is sent, but consent is still withdrawn.
                await app.Telemetry.OptOutAsync();
                app.Settings.TelemetryEnabled = false;
            }
            // Reached only if no step threw. The finally block re-enables the checkbox either way.
            app.SaveSettings();
        }
        finally
        {
            TelemetryCheck.IsEnabled = true;
        }
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // CheckAndStageAsync catches its own failures and returns a message, so this handler only
        // shows that message and re-enables the button.
        UpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Checking for updates…";
        try
        {
            var result = await App.Current.Updates.CheckAndStageAsync();
            UpdateStatusText.Text = result.Message;
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    private void OnQuit(object sender, RoutedEventArgs e) => App.Current.QuitApp();

    // ----- 1 talk button (the onboarding's picker and capture flow) ------------

    private void ShowTrigger(TriggerBinding binding)
    {
        TriggerCurrentText.Text = $"Current talk button: {TriggerCode.Describe(binding.Code)}.";
        SettingsTriggerPicker.ShowCode(binding.Code);
    }

    private void OnStartTriggerCapture(object sender, RoutedEventArgs e)
    {
        // The 20-second limit is enforced by the trigger service. A timeout comes back through
        // OnCaptureCanceled with its own wording.
        TriggerHint.Text = "Listening for 20 seconds—press your choice. Escape cancels.";
        // Showing this button marks the capture as started here. OnTriggerCaptured and
        // OnCaptureCanceled act only while it is visible.
        CaptureCancelButton.Visibility = Visibility.Visible;
        App.Current.Triggers.BeginCaptureNextInput();
    }

    private void OnCancelTriggerCapture(object sender, RoutedEventArgs e) => App.Current.Triggers.CancelCapture();

    private void OnPickerCandidateChosen(object? sender, TriggerPickerSelectionEventArgs e)
    {
        // A direct mouse-button pick is explicit; a keyboard pick still asks for confirmation.
        ApplyTriggerCandidate(new TriggerBinding { Code = e.Code, ConsentGiven = e.Safety == TriggerSafety.Mouse }, e.Safety);
    }

    // Trigger service events may fire off the UI thread. A capture another window started is left to it.
    private void OnTriggerCaptured(TriggerCaptureCandidate candidate) => Dispatcher.BeginInvoke(() =>
    {
        // A candidate arriving when this window started no capture is ignored.
        if (CaptureCancelButton.Visibility == Visibility.Visible) ApplyTriggerCandidate(candidate.Binding, candidate.Safety);
    });

    private void OnInputObserved(Platform.Input.RawInputEvent input) =>
        Dispatcher.BeginInvoke(() => SettingsTriggerPicker.Observe(input));

    private void OnCaptureProgress(IReadOnlyCollection<string> codes) => Dispatcher.BeginInvoke(() =>
    {
        SettingsTriggerPicker.ShowCaptureProgress(codes);
        // The codes are joined with '+' into one code for Describe. An empty set leaves the
        // previous hint unchanged.
        if (codes.Count > 0) TriggerHint.Text = $"Detected {TriggerCode.Describe(string.Join('+', codes))}…";
    });

    private void OnCaptureCanceled(TriggerCaptureCancelReason reason) => Dispatcher.BeginInvoke(() =>
    {
        // A cancel for a capture started elsewhere is ignored. Otherwise, the picker goes back to
        // the saved button.
        if (CaptureCancelButton.Visibility != Visibility.Visible) return;
        CaptureCancelButton.Visibility = Visibility.Collapsed;
        TriggerHint.Text = reason == TriggerCaptureCancelReason.Timeout
            ? "Nothing was pressed in 20 seconds. No change was made."
            : "Capture cancelled. No change was made.";
        SettingsTriggerPicker.ShowCode(App.Current.Settings.Trigger.Code);
    });

    private void ApplyTriggerCandidate(TriggerBinding captured, TriggerSafety safety)
    {
        var app = App.Current;
        // Collapsing first ends this window's claim on the capture, whatever the outcome below.
        CaptureCancelButton.Visibility = Visibility.Collapsed;
        // Reserved inputs are refused outright, and the picker returns to the saved button.
        if (safety == TriggerSafety.Reserved)
        {
            TriggerHint.Text = "Main clicks and Escape stay reserved. Choose another control.";
            SettingsTriggerPicker.ShowCode(app.Settings.Trigger.Code);
            return;
        }
        if (safety == TriggerSafety.ConfirmationRequired)
        {
            // The user confirms in a dialog. Declining leaves the binding unchanged, and accepting
            // records consent on the candidate.
            if (!OnboardingWindow.ConfirmTalkButton(this, captured.Code))
            {
                TriggerHint.Text = "No change made. Pick another control when you are ready.";
                SettingsTriggerPicker.ShowCode(app.Settings.Trigger.Code);
                return;
            }
            captured.ConsentGiven = true;
        }
        // The chosen activation mode stays with the new button.
        captured.ActivationMode = app.Settings.Trigger.ActivationMode;
        // The binding is replaced in settings, handed to the trigger service, and then saved.
        app.Settings.Trigger = captured;
        app.Triggers.UpdateBinding(captured);
        app.SaveSettings();
        TriggerHint.Text = $"Chosen: {TriggerCode.Describe(captured.Code)}.";
        ShowTrigger(captured);
    }

    // ----- 2 microphone and language ----------------------------------------

    private async void OnApplyInput(object sender, RoutedEventArgs e)
    {
        // Without both a device and a tagged language, the handler returns silently.
        if (MicPicker.SelectedItem is not MicDevice mic || LanguagePicker.SelectedItem is not ComboBoxItem { Tag: string language })
            return;
        ApplyInputButton.IsEnabled = false;
        InputStatusText.Text = "Restarting the voice engine…";
        // App saves the settings only once the engine accepted the new input.
        var (success, error) = await App.Current.TryApplyEngineInputSettingsAsync(mic.Number, language);
        InputStatusText.Text = success ? "Saved. Your next dictation uses this microphone and language." : error;
        // The button is re-enabled after success and failure alike, once the App call returns.
        ApplyInputButton.IsEnabled = true;
    }

    // ----- 3 voice model ------------------------------------------------------

    private void OnModelReadinessChanged(ModelReadinessSnapshot snapshot) =>
        Dispatcher.BeginInvoke(() => ShowModel(snapshot));

    private void ShowModel(ModelReadinessSnapshot snapshot)
    {
        ModelStatusText.Text = DescribeModel(snapshot);
        // This uses the same condition as DescribeModel, so the bar shows only when the percentage
        // text does.
        var downloading = snapshot.Phase == ModelReadinessPhase.Downloading && snapshot.BytesTotal > 0;
        ModelProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // The bar runs from 0 to 100. For example, 25 MB done of 100 MB gives 25.
        ModelProgress.Value = downloading ? snapshot.BytesDone * 100.0 / snapshot.BytesTotal : 0;
        CancelModelButton.IsEnabled = snapshot.CanCancel;
        // An engine that failed to start after a ready model also needs Retry.
        RetryModelButton.IsEnabled = snapshot.CanRetry || !App.Current.Session.EngineReady;
        // When there is no runtime description, the line is left empty.
        RuntimeText.Text = App.Current.Session.RuntimeDescription ?? "";
    }

    private void OnTierChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TierPicker.SelectedItem is not ModelInfo model) return;
        // Only whether the tier's file exists on disk is checked. The size comes from the
        // catalog's approximate bytes.
        TierSizeText.Text = File.Exists(App.Current.Models.PathFor(model.Tier))
            ? "Already on this PC."
            : $"Downloads about {model.ApproxBytes / 1_048_576.0:F0} MB once.";
    }

    private async void OnUseModel(object sender, RoutedEventArgs e)
    {
        if (TierPicker.SelectedItem is not ModelInfo { Tier: var tier }) return;
        // A preparation still in flight from an earlier click is cancelled before the new one
        // starts.
        _modelCancellation?.Cancel();
        _modelCancellation = new CancellationTokenSource();
        try
        {
            // App records the tier in settings once its engine is active.
            var result = await App.Current.EnsureModelReadyAsync(tier, _modelCancellation.Token);
            ShowModel(result);
            // The settings file is saved only when the model reached Ready.
            if (result.Phase == ModelReadinessPhase.Ready) App.Current.SaveSettings();
        }
        catch (OperationCanceledException)
        {
            ModelStatusText.Text = "Cancelled. Your previous voice model is still in use.";
        }
        catch (Exception ex)
        {
            FileLog.Error("settings model change failed", ex);
            ModelStatusText.Text = "We couldn't prepare that voice model. Check your connection, then choose Retry.";
        }
    }

    private void OnCancelModel(object sender, RoutedEventArgs e)
    {
        // Both the readiness service's work and this window's own token are cancelled. Either one
        // may be what is running.
        App.Current.ModelReadiness.Cancel();
        _modelCancellation?.Cancel();
    }

    // The App method also activates the engine, which a readiness retry alone does not.
    private void OnRetryModel(object sender, RoutedEventArgs e) =>
        App.Current.StartEngineInBackground(_ => Dispatcher.BeginInvoke(() => ShowModel(App.Current.ModelReadiness.Current)));

    // ----- 4 badge ------------------------------------------------------------

    private void OnPositionBadge(object sender, RoutedEventArgs e) => App.Current.PreviewPill();

    // ----- 5 history ------------------------------------------------------------

    private void OnOpenHistory(object sender, RoutedEventArgs e) => App.Current.ShowHistory();

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        // Clearing happens only after an explicit Yes, and any other answer returns before
        // anything is deleted.
        var answer = MessageBox.Show(this,
            "Delete every saved dictation?\n\nThis removes the local recovery copies and cannot be undone.",
            "Clear history",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            var result = App.Current.History.Clear();
            // A Completed value of false means some files remained. A throw is reported separately
            // below.
            HistoryStatusText.Text = result.Completed
                ? "History cleared."
                : "Some history files could not be removed. Close programs using them and try again.";
        }
        catch (Exception ex)
        {
            FileLog.Warn("history clear failed: " + ex.Message);
            HistoryStatusText.Text = "CytaNia could not clear the history. Try again.";
        }
        // Saved after a full clear, a partial clear or a failure alike, but not when the user
        // declined.
        App.Current.SaveSettings();
    }

    // ----- 6 license ------------------------------------------------------------

    private async void OnActivateLicense(object sender, RoutedEventArgs e)
    {
        // The key is read before the button is disabled, so the request uses the text as it was at
        // the click.
        var key = LicenseKeyBox.Text;
        LicenseActivateButton.IsEnabled = false;
        LicenseMessageText.Text = "Activating…";
        try
        {
            var app = App.Current;
            var result = await app.LicenseClient.ActivateAsync(key);
            if (result.Success)
            {
                // As the legacy key exchange does once it succeeds.
                app.SaveSettings();
                app.Telemetry.Event("license_activated", new { licensed = true });
                LicenseKeyBox.Clear();
                LicenseMessageText.Text = "CytaNia is activated. Thank you!";
                // Every open home window is refreshed, so its Activate button hides once the
                // license allows dictation.
                foreach (var home in app.Windows.OfType<HomeWindow>()) home.RefreshStatus();
            }
            else
            {
                // A refused key shows the license service's own message.
                LicenseMessageText.Text = result.Message;
            }
        }
        catch (Exception ex)
        {
            FileLog.Warn("license activation failed: " + ex.Message);
            LicenseMessageText.Text = "Activation could not be completed. Check your connection and try again.";
        }
        finally
        {
            LicenseActivateButton.IsEnabled = true;
            // The license line is re-read after success and failure alike.
            LicenseStateText.Text = DescribeLicense(App.Current.LicenseNow());
        }
    }
}
