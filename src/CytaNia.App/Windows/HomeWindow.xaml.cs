/*
 * Fills a status window from shared App state. RefreshStatus reads engine readiness, model
 * readiness, the talk-button binding and the license, then rebuilds the list of unconfirmed
 * deliveries. SetSessionState and NotifyDelivered are called from outside as a dictation
 * progresses. Outside screenshot mode, the window registers a delivery sink for its own handle
 * once SourceInitialized fires, so dictated text goes into the practice box while that box has
 * focus. The registration is disposed when the window closes. Each pending row has Copy and
 * Dismiss buttons that call into the session, and Dismiss then redraws the list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CytaNia.App.Services;
using CytaNia.App.Services.Models;
using CytaNia.Core.Session;

namespace CytaNia.App.Windows;

/// <summary>
/// The window the tray opens: engine, model, license and talk-button status, the live session
/// state, the last dictation with recovered undelivered ones, and a practice box.
/// </summary>
public partial class HomeWindow : Window
{
    /// <summary>
    /// Set by WirePracticeBox. It stays null in screenshot mode and before SourceInitialized, which
    /// is why the Closed handler disposes it through a null check.
    /// </summary>
    private IDisposable? _sinkRegistration;

    public HomeWindow()
    {
        InitializeComponent();
        // The practice box needs the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            if (!App.ScreenshotMode) WirePracticeBox();
        };
        Closed += (_, _) => _sinkRegistration?.Dispose();
        // This runs in the constructor, before any Show, so every status line already has text
        // when the window first appears.
        RefreshStatus();
    }

    /// <summary>Re-reads engine, model readiness, license and talk-button status.</summary>
    public void RefreshStatus()
    {
        var app = App.Current;
        // If the engine is ready but RuntimeDescription is null, the generic ready sentence is
        // shown instead.
        EngineStatusText.Text = app.Session.EngineReady
            ? app.Session.RuntimeDescription ?? "Voice engine ready."
            : "The voice engine is not running yet.";
        ModelStatusText.Text = SettingsWindow.DescribeModel(app.ModelReadiness.Current);
        TriggerStatusText.Text =
            $"Talk button: {TriggerCode.Describe(app.Settings.Trigger.Code)} ({app.Settings.Trigger.ActivationMode}).";
        var license = app.LicenseNow();
        LicenseStatusText.Text = SettingsWindow.DescribeLicense(license);
        // The Activate button shows only while the license forbids dictation; OnActivate sends it
        // to the license section.
        ActivateButton.Visibility = license.CanDictate ? Visibility.Collapsed : Visibility.Visible;
        // A running engine means an earlier readiness problem is over.
        if (app.Session.EngineReady) StatusMessagePanel.Visibility = Visibility.Collapsed;
        // The journal can change between refreshes, so the pending rows are rebuilt on every
        // status refresh.
        RefreshPending();
    }

    /// <summary>Shows a status or error line with a way to Settings.</summary>
    public void ShowStatus(string message)
    {
        StatusMessageText.Text = message;
        StatusMessagePanel.Visibility = Visibility.Visible;
    }

    public void SetSessionState(SessionVisualState state)
    {
        // Worded like the tray tooltip and the badge.
        SessionStateText.Text = state switch
        {
            SessionVisualState.Starting => "Starting",
            SessionVisualState.Listening => "Listening",
            SessionVisualState.Writing => "Writing",
            SessionVisualState.Done => "Done",
            SessionVisualState.Error => "Needs attention",
            _ => "Ready",
        };
    }

    public void NotifyDelivered(string text, TimeSpan decodeTime, DeliveryStatus status)
    {
        // Blank or whitespace text leaves the previous dictation on screen, so a NoText result
        // changes only the outcome line.
        if (!string.IsNullOrWhiteSpace(text)) LastDictationText.Text = text;
        // Any status not named here falls to the rejection sentence.
        var outcome = status switch
        {
            DeliveryStatus.InsertedVerified or DeliveryStatus.Inserted => "Inserted.",
            DeliveryStatus.PasteDispatched => "Paste sent. Windows cannot confirm what the app inserted.",
            DeliveryStatus.BufferedOnClipboard or DeliveryStatus.BlockedOnClipboard =>
                "Your text is on the clipboard. Press Ctrl+V in the original field.",
            DeliveryStatus.NoText => "No speech was recognised.",
            _ => "Windows would not accept the text.",
        };
        // For example, a decode time of 1.26 seconds is shown as "Transcribed in 1.3 s."
        LastDeliveryText.Text = $"{outcome} Transcribed in {decodeTime.TotalSeconds:F1} s.";
        // A delivery that could not be confirmed may now sit in the recovery journal, so the list
        // is redrawn after each result.
        RefreshPending();
    }

    private void WirePracticeBox()
    {
        // The handle exists at this point because this method only runs from the SourceInitialized
        // handler.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The callback's return value tells the session whether the practice box took the text.
        _sinkRegistration = App.Current.Session.RegisterOwnAppSink(hwnd, text =>
        {
            // False when the box lacks focus, so the session delivers the text elsewhere.
            if (!PracticeBox.IsKeyboardFocusWithin)
                return false;
            OnboardingWindow.InsertAtCaret(PracticeBox, text);
            return true;
        }, Dispatcher);
    }

    /// <summary>Lists dictations the recovery journal kept because delivery could not be confirmed.</summary>
    private void RefreshPending()
    {
        // All rows are removed before rebuilding, so repeated calls never duplicate entries.
        PendingPanel.Children.Clear();
        var pending = App.Current.Session.PendingDeliveries;
        PendingPanel.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (pending.Count == 0) return;
        PendingPanel.Children.Add(new TextBlock { Text = "NOT CONFIRMED", Style = (Style)FindResource("LabelCapsText") });
        foreach (var item in pending)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The item id goes into the automation ids, so every row's buttons stay distinct for
            // UI automation.
            var dismiss = RowButton("Dismiss", "HomePendingDismiss-" + item.Id);
            dismiss.Click += (_, _) =>
            {
                // After the session drops the item, this method runs again and rebuilds the rows
                // from the session's current list.
                App.Current.Session.DismissPendingDelivery(item.Id);
                RefreshPending();
            };
            var copy = RowButton("Copy", "HomePendingCopy-" + item.Id);
            // The button label reports the result: "Copied" on success, "Try again" on failure.
            // The row itself stays until it is dismissed.
            copy.Click += (_, _) => copy.Content = App.Current.Session.CopyPendingDelivery(item.Text) ? "Copied" : "Try again";
            // Both buttons dock right and are added before the text. Dismiss is added first, so it
            // ends up rightmost, and the last child, the text, fills the remaining width.
            DockPanel.SetDock(dismiss, Dock.Right);
            DockPanel.SetDock(copy, Dock.Right);
            row.Children.Add(dismiss);
            row.Children.Add(copy);
            row.Children.Add(new TextBlock
            {
                Text = $"{item.CreatedAt.LocalDateTime:h:mm tt} · {item.AppName} · {item.Text}",
                Style = (Style)FindResource("SecondaryText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Screen readers announce a row by its app name and text rather than by its child
            // elements.
            AutomationProperties.SetName(row, $"{item.AppName}: {item.Text}");
            AutomationProperties.SetAutomationId(row, "HomePending-" + item.Id);
            PendingPanel.Children.Add(row);
        }
    }

    private Button RowButton(string label, string automationId)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(4, 0, 0, 0),
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    private void OnSettings(object sender, RoutedEventArgs e) => App.Current.ShowSettings();

    private void OnHistory(object sender, RoutedEventArgs e) => App.Current.ShowHistory();

    private void OnActivate(object sender, RoutedEventArgs e) => App.Current.ShowSettingsSection(SettingsWindow.LicenseSection);

    // The only status message asks to retry the voice model, so this opens that section.
    private void OnStatusSettings(object sender, RoutedEventArgs e) => App.Current.ShowSettingsSection(SettingsWindow.ModelSection);
}
