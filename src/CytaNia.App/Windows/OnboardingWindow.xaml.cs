/*
 * Runs a five-step first-run setup window: a welcome step with the voice model status, a
 * microphone choice with a live level meter, a talk-button choice, a practice dictation box, and a
 * finish step. ShowStep is the single place where navigation happens. It switches panels, rebuilds
 * the progress dots and button labels, and starts or stops the microphone test and trigger hooks
 * for the step being entered. Model readiness is prepared in the background from Loaded, and its
 * outcome lands in the _engineReady and _downloadFailed flags. Those flags, together with
 * _celebrated, decide through UpdateNextEnabled when the practice step may be left.
 * Trigger-service and readiness events are re-posted to the Dispatcher, while Closing and Closed
 * handle the quit prompt, unhooking and restoring trigger state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CytaNia.App.Controls;
using CytaNia.Core.Session;
using CytaNia.Core.Settings;
using CytaNia.App.Services;
using CytaNia.App.Services.Models;
using CytaNia.Engine.Audio;
using CytaNia.Engine.Vad;

namespace CytaNia.App.Windows;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Index into _steps, from 0 (welcome) to 4 (done). ShowStep clamps it into that range, and it
    /// also indexes the headings array in FocusStepHeading.
    /// </summary>
    private int _step;
    /// <summary>
    /// Set only when the user picks a device while the test capture runs. ApplyMicToEngineAsync
    /// clears it, and it is checked as step 1 is left.
    /// </summary>
    private bool _micChanged;
    private readonly StackPanel[] _steps;
    /// <summary>
    /// Capture used only for the level meter. StopMicTest sets it back to null, and OnMicChanged
    /// relies on that null.
    /// </summary>
    private MicrophoneCapture? _micTest;
    /// <summary>
    /// Smoothed meter level, written by the capture callback and read on every rendered frame by
    /// AnimateMicBars.
    /// </summary>
    private float _micLevel;
    private readonly Rectangle[] _micBarRects = new Rectangle[9];
    /// <summary>
    /// Together with _downloadFailed this gives three states: preparing (both false), ready, or
    /// failed. A retry clears the failure flag again.
    /// </summary>
    private volatile bool _engineReady;
    private volatile bool _downloadFailed;
    /// <summary>
    /// True once EnsureTriggerHooks has started the service and subscribed. Closed uses it to
    /// decide whether to unsubscribe and re-enable triggers.
    /// </summary>
    private bool _triggerHooksStarted;
    /// <summary>
    /// Set by the first practice dictation longer than four characters or by skipping the practice.
    /// It is never reset.
    /// </summary>
    private bool _celebrated;
    /// <summary>
    /// Placeholder only; PrepareTriggerChoices replaces it on Loaded with an XButton2 or CapsLock
    /// binding.
    /// </summary>
    private TriggerBinding _chosenTrigger = new() { Kind = TriggerKind.Mouse, ConsentGiven = true };
    /// <summary>
    /// Raised while code sets toggle states, so OnTriggerPicked and OnTriggerCustom ignore those
    /// programmatic changes instead of cancelling or starting a capture.
    /// </summary>
    private bool _updatingTriggerChoice;
    /// <summary>
    /// Set by Finish so OnClosing lets the window close without asking to quit.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Set when the user confirms quitting in OnClosing. Closed then quits the app.
    /// </summary>
    private bool _quitAfterClose;
    /// <summary>
    /// Registration that routes dictated text into the practice box. It is disposed in Finish, in
    /// Closed, and before WireTryBox registers again.
    /// </summary>
    private IDisposable? _sinkRegistration;

    public OnboardingWindow()
    {
        InitializeComponent();
        OnboardingTriggerPicker.CandidateChosen += OnPickerCandidateChosen;
        // The order must match the step numbers used in ShowStep, StepLabel and FocusStepHeading.
        // BuildDots reads this array, so it has to be filled first.
        _steps = new[] { StepWelcome, StepMic, StepTrigger, StepTry, StepDone };
        BuildMicBars();
        BuildDots();
        Closing += OnClosing;
        // Hook model events once. BeginReadiness syncs the window from the service.
        Loaded += (_, _) =>
        {
            PrepareTriggerChoices();
            // Screenshot mode still prepares the trigger choices but never subscribes to
            // readiness, downloads a model or registers the text sink.
            if (!App.ScreenshotMode)
            {
                App.Current.ModelReadiness.Changed += OnModelReadinessChanged;
                BeginReadiness();
                // Registered from Loaded because WindowInteropHelper.Handle is zero until the
                // window's native handle exists.
                WireTryBox();
            }
        };
        Closed += (_, _) =>
        {
            _micTest?.Dispose();
            _sinkRegistration?.Dispose();
            if (!App.ScreenshotMode)
                App.Current.ModelReadiness.Changed -= OnModelReadinessChanged;
            // Skipped when the user never reached step 2, since nothing was subscribed then.
            // Triggers are re-enabled because ShowStep may have left them disabled.
            if (_triggerHooksStarted)
            {
                App.Current.Triggers.CaptureCandidateAvailable -= OnOnboardingTriggerCaptured;
                App.Current.Triggers.CaptureProgressChanged -= OnOnboardingCaptureProgress;
                App.Current.Triggers.CaptureCanceled -= OnOnboardingCaptureCanceled;
                App.Current.Triggers.InputObserved -= OnOnboardingInputObserved;
                App.Current.Triggers.SetEnabled(true);
            }
            // Removed here as well, because the window can close while the microphone step is
            // still showing.
            CompositionTarget.Rendering -= AnimateMicBars;
            // SessionEnding (Windows shutdown/logoff) already begins application
            // shutdown. Do not reenter it from Closed.
            if (_quitAfterClose)
                Dispatcher.BeginInvoke(App.Current.QuitApp);
        };
    }

    /// <summary>
    /// Builds nine bars anchored at their bottom edge with origin (0.5, 1), so scaling Y grows them
    /// upward. They start at 0.16, the same resting height AnimateMicBars uses at zero level.
    /// </summary>
    private void BuildMicBars()
    {
        for (int i = 0; i < _micBarRects.Length; i++)
        {
            var bar = new Rectangle
            {
                Width = 5,
                Height = 52,
                RadiusX = 2.5,
                RadiusY = 2.5,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Fill = (Brush)FindResource("InteractiveBrush"),
                RenderTransformOrigin = new Point(0.5, 1),
                RenderTransform = new ScaleTransform(1, 0.16),
            };
            _micBarRects[i] = bar;
            MicBars.Children.Add(bar);
        }
    }

    /// <summary>
    /// Rebuilt on every step change. The current step's dot is 52 wide and the others 34; the
    /// current and earlier dots use InteractiveBrush and later ones use Hairline.
    /// </summary>
    private void BuildDots()
    {
        var dots = Dots;
        // Clearing first keeps repeated calls from ShowStep from appending more dots.
        dots.Children.Clear();
        for (int i = 0; i < _steps.Length; i++)
        {
            var dot = new Border
            {
                Width = i == _step ? 52 : 34,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
                Background = i == _step
                    ? (Brush)FindResource("InteractiveBrush")
                    : i < _step
                        ? (Brush)FindResource("InteractiveBrush")
                        : (Brush)FindResource("Hairline"),
            };
            dots.Children.Add(dot);
        }
    }

    /// <summary>
    /// Defaults to the forward mouse button (XButton2) when the system reports one, and otherwise
    /// hides that option and uses CapsLock. The guard keeps the IsChecked changes from running
    /// OnTriggerPicked.
    /// </summary>
    private void PrepareTriggerChoices()
    {
        var hasForwardMouse = TriggerService.SystemHasForwardMouseButton();
        _updatingTriggerChoice = true;
        if (hasForwardMouse)
        {
            TriggerMouse.IsChecked = true;
            _chosenTrigger = new TriggerBinding { Code = "XButton2", ConsentGiven = true };
        }
        else
        {
            TriggerMouse.Visibility = Visibility.Collapsed;
            TriggerCaps.IsChecked = true;
            _chosenTrigger = new TriggerBinding { Code = "CapsLock", ConsentGiven = true };
        }
        _updatingTriggerChoice = false;
        OnboardingTriggerPicker.ShowCode(_chosenTrigger.Code);
        CustomTriggerHint.Text =
            $"Current choice: {TriggerCode.Describe(_chosenTrigger.Code)}.";
    }

    // ----- readiness -----------------------------------------------------

    private void BeginReadiness()
    {
        // Fixture runs mark the model ready at once without contacting the model service.
        if (App.Current.AcceptanceFixtures)
        {
            ApplyReadyState("Voice model ready in the isolated UI fixture.");
            return;
        }

        // Fire-and-forget; BeginReadinessAsync catches its own exceptions, so nothing is lost on
        // the discarded task.
        _ = BeginReadinessAsync();
    }

    private async Task BeginReadinessAsync()
    {
        try
        {
            // Only the final snapshot is handled here; download progress arrives separately
            // through OnModelReadinessChanged.
            var snapshot = await App.Current.EnsureModelReadyAsync(App.Current.Settings.Tier);
            // Any phase other than Ready counts as a failure. Setting _downloadFailed lets
            // UpdateNextEnabled enable Next on step 3 so it can act as a retry.
            if (snapshot.Phase != ModelReadinessPhase.Ready)
            {
                _downloadFailed = true;
                TryGateText.Text = snapshot.Message;
                // On an earlier step Next still advances; ShowStep offers the retry on step 3.
                if (_step == 3) NextButton.Content = "Try again";
                UpdateNextEnabled();
                return;
            }

            ApplyReadyState("Voice model ready on this PC.");
        }
        catch (Exception ex)
        {
            FileLog.Error("onboarding readiness failed", ex);
            _downloadFailed = true;
            // An IOException message is shown as is; any other error shows generic advice, with
            // the details kept in the log only.
            TryGateText.Text = ex is IOException ? ex.Message : "We couldn't prepare your voice model. Check your connection, then choose Try again.";
            if (_step == 3) NextButton.Content = "Try again";
            UpdateNextEnabled();
        }
    }

    /// <summary>Marks the voice model as ready and unlocks the practice step.</summary>
    private void ApplyReadyState(string status)
    {
        // Clearing _downloadFailed matters after a retry, so Next on step 3 waits for the practice
        // instead of offering another retry.
        _engineReady = true;
        _downloadFailed = false;
        WelcomeDownloadLine.Visibility = Visibility.Visible;
        WelcomeDownloadLine.Text = status;
        WelcomeDownloadProgress.Visibility = Visibility.Collapsed;
        WelcomeDownloadPercent.Visibility = Visibility.Collapsed;
        TryGate.Visibility = Visibility.Collapsed;
        TryHeading.Text = "Now say something.";
        TryInstruction.Text =
            "Click in the box, press your talk button, and try saying: “I'd like a cup of tea, please.” Press it again when you're done.";
        UpdateNextEnabled();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the handler re-posts itself through the
    /// Dispatcher before it touches any control.
    /// </summary>
    private void OnModelReadinessChanged(ModelReadinessSnapshot snapshot)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnModelReadinessChanged(snapshot));
            return;
        }

        WelcomeDownloadLine.Visibility = Visibility.Visible;
        WelcomeDownloadLine.Text = snapshot.Phase == ModelReadinessPhase.Ready
            ? "Voice model ready on this PC."
            : string.IsNullOrWhiteSpace(snapshot.Message)
                ? "Checking your local voice model…"
                : snapshot.Message;
        // Overwritten by every snapshot, including one whose message is empty.
        TryGateText.Text = snapshot.Message;

        var downloading = snapshot.Phase == ModelReadinessPhase.Downloading;
        WelcomeDownloadProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        TryDownloadProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // A zero total gives 0 instead of dividing by zero. For example, 500 MiB done out of 2 GiB
        // gives about 24.4.
        var percentDone = snapshot.BytesTotal > 0
            ? snapshot.BytesDone * 100.0 / snapshot.BytesTotal
            : 0;
        WelcomeDownloadProgress.Value = percentDone;
        TryDownloadProgress.Value = percentDone;
        WelcomeDownloadPercent.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        TryDownloadPercent.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        if (downloading)
        {
            // With 524,288,000 of 2,147,483,648 bytes this reads "24% · 500 MB of 2.00 GB"; before
            // the total is known it reads "Download starting…".
            var percent = snapshot.BytesTotal > 0
                ? $"{percentDone:F0}% · {FormatBytes(snapshot.BytesDone)} of {FormatBytes(snapshot.BytesTotal)}"
                : "Download starting…";
            WelcomeDownloadPercent.Text = percent;
            TryDownloadPercent.Text = percent;
        }
    }

    // ----- the "try it" text box ----------------------------------------

    /// <summary>Puts dictated text at the caret of a practice box and keeps it in view.</summary>
    internal static void InsertAtCaret(System.Windows.Controls.TextBox box, string text)
    {
        // Inserts at the caret and moves the caret past the new text. For example, caret 5 in
        // "Hello" plus " world" leaves the caret at 11.
        var caret = box.CaretIndex;
        box.Text = box.Text.Insert(caret, text);
        box.CaretIndex = caret + text.Length;
        box.ScrollToEnd();
    }

    private void WireTryBox()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        _sinkRegistration?.Dispose();
        _sinkRegistration = App.Current.Session.RegisterOwnAppSink(hwnd, text =>
        {
            // Returning false declines the text whenever the practice box does not hold keyboard
            // focus, which is why ShowStep focuses it on step 3.
            if (!OnboardTryBox.IsKeyboardFocusWithin)
                return false;
            InsertAtCaret(OnboardTryBox, text);
            // The trimmed length must exceed 4, so "Hi" does not unlock Next but "Hello" does. The
            // celebration happens only once.
            if (!_celebrated && OnboardTryBox.Text.Trim().Length > 4)
            {
                _celebrated = true;
                TryCelebration.Visibility = Visibility.Visible;
                TryCelebrationText.Text = "That’s it—dictation is working.";
                UpdateNextEnabled();
            }
            return true;
        }, Dispatcher);
    }

    // ----- navigation ---------------------------------------------------

    private void ShowStep(int step)
    {
        // Worked out before _step changes, so it records whether this call leaves the microphone
        // step.
        var leftMicStep = _step == 1 && step != 1;
        // Clamping makes Back on step 0 stay at 0 and keeps a forced screenshot step within 0 to
        // 4.
        _step = Math.Clamp(step, 0, _steps.Length - 1);
        for (int i = 0; i < _steps.Length; i++)
            _steps[i].Visibility = i == _step ? Visibility.Visible : Visibility.Collapsed;

        BuildDots();
        StepLabel.Text = _step switch
        {
            0 => "Welcome · step 1 of 5",
            1 => "Microphone · step 2 of 5",
            2 => "Talk button · step 3 of 5",
            3 => "Try it · step 4 of 5",
            _ => "Ready · step 5 of 5",
        };
        BackButton.Visibility = _step > 0 ? Visibility.Visible : Visibility.Hidden;
        // "Try again" appears only on the practice step after a failure while no model is ready;
        // OnNext uses the same test to retry.
        NextButton.Content = _step switch
        {
            3 when _downloadFailed && !_engineReady => "Try again",
            4 => "Finish setup",
            _ => "Continue",
        };

        BodyScroll.ScrollToTop();
        // Called after _step is updated, because the Next rule depends on the current step.
        UpdateNextEnabled();

        if (App.ScreenshotMode)
        {
            // Screenshot tool: show a representative state without touching devices.
            if (_step == 1 && MicPicker.Items.Count == 0)
            {
                MicPicker.ItemsSource = MicrophoneCapture.ListDevices();
                MicPicker.SelectedIndex = 0;
            }
            FocusStepHeading();
            return;
        }

        // The test capture and the per-frame meter exist only while the microphone step is shown.
        if (_step == 1) StartMicTest(); else StopMicTest();
        // A running engine fixed its microphone when it was built, so a changed choice is handed
        // on as the step is left. An engine built later reads the setting itself.
        if (leftMicStep && _micChanged && _engineReady && !App.Current.AcceptanceFixtures)
            _ = ApplyMicToEngineAsync();
        // Hooks start on entering step 2 so the picker can observe input. The service is enabled
        // for dictation only from step 3 on and stays disabled on earlier steps.
        if (_step == 2) EnsureTriggerHooks();
        if (_triggerHooksStarted) App.Current.Triggers.SetEnabled(_step >= 3);
        if (_step == 3)
        {
            // Focusing the box is what lets the text sink accept dictated text.
            OnboardTryBox.Focus();
        }
        else
        {
            FocusStepHeading();
        }
    }

    /// <summary>
    /// For example, on step 3 with the model ready but no try yet, Next is disabled; after a
    /// failure it is enabled and retries. On every other step it is enabled.
    /// </summary>
    private void UpdateNextEnabled()
    {
        // On the practice step, continue only after a successful try, or offer
        // a retry once the model download has failed.
        NextButton.IsEnabled = _step != 3 || _downloadFailed || (_engineReady && _celebrated);
    }

    /// <summary>
    /// Idempotent: the service starts with whatever _chosenTrigger is at that moment, and later
    /// changes go through UpdateBinding.
    /// </summary>
    private void EnsureTriggerHooks()
    {
        if (_triggerHooksStarted)
            return;
        _triggerHooksStarted = true;
        App.Current.Triggers.Start(_chosenTrigger);
        App.Current.Triggers.SetEnabled(_step >= 3);
        App.Current.Triggers.CaptureCandidateAvailable += OnOnboardingTriggerCaptured;
        App.Current.Triggers.CaptureProgressChanged += OnOnboardingCaptureProgress;
        App.Current.Triggers.CaptureCanceled += OnOnboardingCaptureCanceled;
        App.Current.Triggers.InputObserved += OnOnboardingInputObserved;
    }

    /// <summary>
    /// The sender decides the binding: TriggerMouse gives XButton2, any other sender gives
    /// CapsLock. A pending capture is cancelled first so it cannot overwrite the choice afterwards.
    /// </summary>
    private void OnTriggerPicked(object sender, RoutedEventArgs e)
    {
        if (_updatingTriggerChoice)
            return;
        App.Current.Triggers.CancelCapture();
        _chosenTrigger = ReferenceEquals(sender, TriggerMouse)
            ? new TriggerBinding { Code = "XButton2", ConsentGiven = true }
            : new TriggerBinding { Code = "CapsLock", ConsentGiven = true };
        // Before the hooks start there is nothing to update; EnsureTriggerHooks will start the
        // service with this binding.
        if (_triggerHooksStarted)
            App.Current.Triggers.UpdateBinding(_chosenTrigger);
        OnboardingTriggerPicker.ShowCode(_chosenTrigger.Code);
        CustomTriggerHint.Text =
            $"Current choice: {TriggerCode.Describe(_chosenTrigger.Code)}.";
        CustomCaptureCancel.Visibility = Visibility.Collapsed;
    }

    private void OnTriggerCustom(object sender, RoutedEventArgs e)
    {
        if (_updatingTriggerChoice)
            return;
        BeginTriggerCapture();
    }

    /// <summary>
    /// Custom is ticked under the guard so OnTriggerCustom does not start a second capture
    /// alongside this one.
    /// </summary>
    private void OnStartTriggerCapture(object sender, RoutedEventArgs e)
    {
        _updatingTriggerChoice = true;
        TriggerCustom.IsChecked = true;
        _updatingTriggerChoice = false;
        BeginTriggerCapture();
    }

    private void BeginTriggerCapture()
    {
        // The hooks must exist before capturing, because the results come back only through the
        // subscribed events.
        EnsureTriggerHooks();
        CustomTriggerHint.Text = "Listening for 20 seconds—press your choice. Escape cancels.";
        CustomCaptureCancel.Visibility = Visibility.Visible;
        App.Current.Triggers.BeginCaptureNextInput();
    }

    private void OnCancelTriggerCapture(object sender, RoutedEventArgs e)
    {
        App.Current.Triggers.CancelCapture();
    }

    private void OnPickerCandidateChosen(
        object? sender, TriggerPickerSelectionEventArgs e)
    {
        // Picker choices always use hold activation. Only a mouse-safety choice is pre-consented;
        // ApplyTriggerCandidate asks about the rest when confirmation is required.
        var binding = new TriggerBinding
        {
            Code = e.Code,
            ActivationMode = TriggerActivationMode.Hold,
            // A direct visual mouse-button choice is explicit. A keyboard choice
            // still asks for confirmation because it can act as ordinary typing.
            ConsentGiven = e.Safety == TriggerSafety.Mouse,
        };
        ApplyTriggerCandidate(binding, e.Safety);
    }

    private void OnOnboardingTriggerCaptured(TriggerCaptureCandidate candidate)
    {
        // Raised by the trigger service, so the work is re-posted to the UI thread.
        Dispatcher.BeginInvoke(() => ApplyTriggerCandidate(candidate.Binding, candidate.Safety));
    }

    /// <summary>Asks before an input that other apps still receive becomes the talk button.</summary>
    internal static bool ConfirmTalkButton(Window owner, string code) =>
        MessageBox.Show(
            owner,
            $"Use {TriggerCode.Describe(code)} as your talk button?\n\nOther apps still receive this input, so an ordinary typing key can also type or activate something.",
            "Confirm talk button",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// There are three outcomes. Reserved inputs are refused, confirmation-required inputs need a
    /// Yes, and any other safety value is accepted with the consent the caller set. Each refusal
    /// puts the toggles and the picker back on the previous choice.
    /// </summary>
    private void ApplyTriggerCandidate(TriggerBinding captured, TriggerSafety safety)
    {
        if (safety == TriggerSafety.Reserved)
        {
            CustomTriggerHint.Text = "Main clicks and Escape stay reserved. Choose another control.";
            SyncTriggerChoice();
            OnboardingTriggerPicker.ShowCode(_chosenTrigger.Code);
            return;
        }
        if (safety == TriggerSafety.ConfirmationRequired)
        {
            if (!ConfirmTalkButton(this, captured.Code))
            {
                CustomTriggerHint.Text = "No change made. Pick another control when you are ready.";
                SyncTriggerChoice();
                OnboardingTriggerPicker.ShowCode(_chosenTrigger.Code);
                return;
            }
            // Consent is set only after an explicit Yes.
            captured.ConsentGiven = true;
        }
        _chosenTrigger = captured;
        if (_triggerHooksStarted)
            App.Current.Triggers.UpdateBinding(captured);
        // Custom is ticked under the guard so the change does not start a fresh capture through
        // OnTriggerCustom.
        _updatingTriggerChoice = true;
        TriggerCustom.IsChecked = true;
        _updatingTriggerChoice = false;
        CustomCaptureCancel.Visibility = Visibility.Collapsed;
        CustomTriggerHint.Text = $"Chosen: {TriggerCode.Describe(captured.Code)}.";
        OnboardingTriggerPicker.ShowCode(captured.Code);
    }

    private void OnOnboardingInputObserved(
        Platform.Input.RawInputEvent input)
    {
        // Raw input is passed to the picker on the UI thread so it can react to presses.
        Dispatcher.BeginInvoke(() => OnboardingTriggerPicker.Observe(input));
    }

    private void OnOnboardingCaptureProgress(
        IReadOnlyCollection<string> codes)
    {
        Dispatcher.BeginInvoke(() =>
        {
            OnboardingTriggerPicker.ShowCaptureProgress(codes);
            // The codes are joined with '+', so two codes A and B are described as "A+B". An empty
            // set leaves the hint unchanged.
            if (codes.Count > 0)
                CustomTriggerHint.Text =
                    $"Detected {TriggerCode.Describe(string.Join('+', codes))}…";
        });
    }

    private void OnOnboardingCaptureCanceled(TriggerCaptureCancelReason reason)
    {
        Dispatcher.BeginInvoke(() =>
        {
            CustomCaptureCancel.Visibility = Visibility.Collapsed;
            SyncTriggerChoice();
            // Only Timeout gets its own wording; every other cancel reason shares the generic
            // message.
            CustomTriggerHint.Text = reason == TriggerCaptureCancelReason.Timeout
                ? "Nothing was pressed in 20 seconds. No change was made."
                : "Capture cancelled. No change was made.";
            OnboardingTriggerPicker.ShowCode(_chosenTrigger.Code);
        });
    }

    /// <summary>
    /// Rebuilds the toggles from _chosenTrigger, matching codes case-insensitively. For example,
    /// "xbutton2" ticks Mouse, and any code other than XButton2 or CapsLock ticks Custom.
    /// </summary>
    private void SyncTriggerChoice()
    {
        _updatingTriggerChoice = true;
        TriggerMouse.IsChecked =
            string.Equals(_chosenTrigger.Code, "XButton2", StringComparison.OrdinalIgnoreCase);
        TriggerCaps.IsChecked = string.Equals(
            _chosenTrigger.Code,
            "CapsLock",
            StringComparison.OrdinalIgnoreCase);
        TriggerCustom.IsChecked =
            TriggerMouse.IsChecked != true && TriggerCaps.IsChecked != true;
        _updatingTriggerChoice = false;
    }

    private void StartMicTest()
    {
        try
        {
            var devices = MicrophoneCapture.ListDevices();
            MicPicker.ItemsSource = devices;
            MicPicker.DisplayMemberPath = nameof(MicDevice.Name);
            // Falls back to the first device when the saved number matches none. With an empty
            // list nothing is selected and the device number becomes -1.
            var selectedIndex = 0;
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].Number == App.Current.Settings.MicrophoneDeviceNumber)
                {
                    selectedIndex = i;
                    break;
                }
            }
            // While _micTest is still null, the selection change this causes is ignored by
            // OnMicChanged, so it neither saves the setting nor sets _micChanged.
            MicPicker.SelectedIndex = selectedIndex;
            var selectedDevice = MicPicker.SelectedItem as MicDevice;
            var device = selectedDevice?.Number ?? -1;
            RestartMicCapture(device);
            // Removing before adding keeps a single per-frame handler when step 1 is entered
            // again.
            CompositionTarget.Rendering -= AnimateMicBars;
            CompositionTarget.Rendering += AnimateMicBars;
        }
        catch (Exception ex)
        {
            // Any failure while listing devices or starting the capture ends up here; the bars
            // then stay at their resting height.
            MicStatus.Text = "We couldn't reach a microphone. Plug one in or pick another below.";
            FileLog.Warn("mic test failed: " + ex.Message);
        }
    }

    private void RestartMicCapture(int device)
    {
        // The old capture is disposed first so only one capture feeds _micLevel at a time.
        _micTest?.Dispose();
        _micTest = new MicrophoneCapture();
        _micTest.SamplesAvailable += samples =>
        {
            // Level meter for the setup page.
            var level = SpeechGate.Rms(samples);
            // This is a peak with decay per sample block. A block level of 0.1 gives 0.7, and a
            // silent next block gives 0.602.
            _micLevel = Math.Max(level * 7f, _micLevel * 0.86f);
            // The status update is posted through the Dispatcher, since it touches a control.
            if (level > 0.02f)
                Dispatcher.BeginInvoke(() => MicStatus.Text = "There you are — we can hear you clearly.");
        };
        _micTest.Start(device);
    }

    private void OnMicChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (MicPicker.SelectedItem is not MicDevice { Number: var device })
            return;
        // A null test capture means the selection was set by StartMicTest or screenshot mode, not
        // by the user while testing.
        if (_micTest is null)
            return;
        App.Current.Settings.MicrophoneDeviceNumber = device;
        _micChanged = true;
        RestartMicCapture(device);
    }

    private async Task ApplyMicToEngineAsync()
    {
        // Cleared before awaiting so a later change is applied again. On failure the saved setting
        // stays and the error is only logged.
        _micChanged = false;
        var settings = App.Current.Settings;
        var (success, error) = await App.Current.TryApplyEngineInputSettingsAsync(settings.MicrophoneDeviceNumber, settings.Language);
        if (!success) FileLog.Warn("onboarding microphone not applied: " + error);
    }

    private void StopMicTest()
    {
        _micTest?.Dispose();
        _micTest = null;
        // Zeroing the level makes the bars rest at 0.16 when the step is next shown.
        _micLevel = 0f;
        CompositionTarget.Rendering -= AnimateMicBars;
    }

    /// <summary>
    /// Runs once per rendered frame. Bar 0 gets a lean of 0.5 and bar 4 about 0.98, while the wave
    /// stays between 0.6 and 1.0. With _micLevel 0.7, bar 4 and a wave of 1, the height is about
    /// 0.69 and ScaleY about 0.74.
    /// </summary>
    private void AnimateMicBars(object? sender, EventArgs e)
    {
        if (_step != 1 || App.ScreenshotMode)
            return;
        var t = Environment.TickCount64;
        for (int i = 0; i < _micBarRects.Length; i++)
        {
            // Each bar leans a bit, giving a nicer pulse without being frantic.
            var lean = 0.5f + 0.5f * (float)Math.Sin(i / (double)_micBarRects.Length * Math.PI);
            var wave = AppThemeService.AnimationsEnabled ? 0.8f + 0.2f * (float)Math.Sin(t / 110.0 + i * 1.3) : 1f;
            var height = Math.Clamp(_micLevel * lean * wave, 0f, 1f);
            if (_micBarRects[i].RenderTransform is ScaleTransform s)
                s.ScaleY = 0.16 + height * 0.84;
        }
    }

    public void ForceStepForScreenshot(int step)
    {
        ShowStep(step);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        ShowStep(_step - 1);
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        // The retry clears the failure flag, so Next is disabled until readiness succeeds or fails
        // again.
        if (_step == 3 && _downloadFailed && !_engineReady)
        {
            // Retry preparing the voice model.
            _downloadFailed = false;
            NextButton.Content = "Continue";
            TryGateText.Text = "Getting your voice model ready…";
            TryGate.Visibility = Visibility.Visible;
            UpdateNextEnabled();
            BeginReadiness();
            return;
        }

        // Also sends the binding to the service, starting the hooks if they have not started yet.
        if (_step == 2)
        {
            // Persist the chosen talk button as you leave the step, so the rest
            // of the app picks it up even before setup is finished.
            App.Current.Settings.Trigger = _chosenTrigger;
            App.Current.SaveSettings();
            EnsureTriggerHooks();
            App.Current.Triggers.UpdateBinding(_chosenTrigger);
        }

        // On the last step Next finishes setup instead of advancing.
        if (_step == _steps.Length - 1)
        {
            Finish();
            return;
        }

        ShowStep(_step + 1);
    }

    private void Finish()
    {
        // Set before Close so OnClosing does not show the quit prompt.
        _finishing = true;
        App.Current.Settings.StartAtLogin = AutostartCheck.IsChecked == true;
        // Acceptance runs record the autostart choice in settings but do not change system
        // autostart.
        if (!App.Current.AcceptanceMode)
            AutostartService.Set(App.Current.Settings.StartAtLogin);
        App.Current.Settings.Trigger = _chosenTrigger;
        App.Current.OnOnboardingFinished();
        // Disposed before closing so no further dictation is routed into the practice box.
        _sinkRegistration?.Dispose();
        _sinkRegistration = null;
        Close();
    }

    private void OnSkipTry(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            this,
            "Skip the practice test?\n\nYou can try dictation any time from the CytaNia home window.",
            "Skip practice test",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
            return;
        _celebrated = true;
        TryCelebration.Visibility = Visibility.Visible;
        TryCelebrationText.Text = "Practice skipped—you can test dictation from the home window.";
        SkipTryButton.Visibility = Visibility.Collapsed;
        UpdateNextEnabled();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // No prompt appears after Finish, in screenshot mode, or once dispatcher shutdown has
        // begun. Choosing No cancels the close.
        if (_finishing || App.ScreenshotMode || Dispatcher.HasShutdownStarted)
            return;
        var answer = MessageBox.Show(
            this,
            "Setup is not finished yet.\n\nChoose No to keep setting up, or Yes to quit CytaNia.",
            "Quit setup?", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        _quitAfterClose = true;
    }

    /// <summary>Move keyboard focus to the visible step title so assistive-technology and programmatic focus remain consistent.</summary>
    private void FocusStepHeading()
    {
        // Same order as _steps. The focus call is posted to the Dispatcher and reads _step when it
        // runs, not when it is queued.
        FrameworkElement[] headings =
        {
            WelcomeHeading, MicHeading, TriggerHeading, TryHeading, DoneHeading
        };
        Dispatcher.BeginInvoke(() => Keyboard.Focus(headings[_step]));
    }

    /// <summary>
    /// Values of 1 GiB and above show two decimals in GB; smaller values show whole MB. For
    /// example, 1,073,741,824 gives "1.00 GB" and 734,003,200 gives "700 MB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1_073_741_824.0 ? $"{bytes / 1_073_741_824.0:F2} GB" : $"{bytes / 1_048_576.0:F0} MB";
}
