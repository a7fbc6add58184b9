/*
 * Runs a small always-on-top-style pill overlay that shows a session's status, a five-bar level
 * meter and an optional live text preview, sized from the overlay settings. SetState and ShowError
 * decide which parts show and whether the pill stays up or auto-hides through one shared timer.
 * PushLevel only stores a level; OnRender, hooked to per-frame rendering while starting or
 * listening, eases the bars toward it. ShowAtSavedPosition places the window from the saved
 * placement using native pixel rects, and later content changes go through ReanchorAfterLayout so
 * the remembered anchor edge stays put. PreviewPlacement enters a draggable, focusable mode that
 * snapshots the current state, and ExitPlacementMode saves the position as monitor ratios and
 * restores that state.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CytaNia.App.Services;
using CytaNia.Core.Overlay;
using CytaNia.Core.Settings;
using CytaNia.Platform.Display;

namespace CytaNia.App.Windows;

public partial class PillWindow : Window
{
    /// <summary>
    /// Win32 extended-style index and bits: the tool-window bit keeps the pill off the taskbar and
    /// Alt+Tab, the no-activate bit stops clicks from taking focus.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// Per-bar multipliers on the level, peaking at the middle bar; OnRender indexes this and
    /// _barLevels by rectangle position, so Bars must hold at most five rectangles.
    /// </summary>
    private static readonly float[] BarWeights = [0.55f, 0.85f, 1f, 0.8f, 0.6f];
    private readonly AppSettings _settings;
    /// <summary>
    /// Smoothed per-bar display levels carried from frame to frame.
    /// </summary>
    private readonly float[] _barLevels = new float[5];
    private readonly DispatcherTimer _hideTimer;
    private readonly LinearGradientBrush _barBrush;
    /// <summary>
    /// Only the newest value is kept; frames read it and nothing is queued.
    /// </summary>
    private float _latestLevel;
    private SessionVisualState _state;
    /// <summary>
    /// Which horizontal point (left edge, center or right edge) stays fixed when the pill changes
    /// width; set by each placement and saved drag.
    /// </summary>
    private HorizontalAnchor _anchor = HorizontalAnchor.Center;
    /// <summary>
    /// Scaled by ApplyScale.
    /// </summary>
    private double _statusMinWidth = 170;
    private double _compactMinWidth = 106;
    private nint _handle;
    private bool _placementMode;
    private MonitorArea _currentMonitor;
    /// <summary>
    /// Snapshot taken by PreviewPlacement and restored by ExitPlacementMode.
    /// </summary>
    private SessionVisualState _stateBeforePlacement;
    private bool _wasVisibleBeforePlacement;
    private string? _detailBeforePlacement;
    private string? _previewBeforePlacement;
    /// <summary>
    /// Guards against subscribing twice, which would run OnRender twice per frame and leave one
    /// handler attached after StopAnimating.
    /// </summary>
    private bool _renderingSubscribed;

    public PillWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        _barBrush = new LinearGradientBrush(Color.FromRgb(183, 226, 226), Color.FromRgb(255, 255, 255), 90);
        // A frozen brush is immutable and can be shared by every bar.
        _barBrush.Freeze();
        foreach (var item in Bars.Children)
            if (item is System.Windows.Shapes.Rectangle bar) bar.Fill = _barBrush;
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // The timer serves both Done (900 ms) and Error (4500 ms); each tick puts the interval
        // back to 900 so the next use starts from the default, and it never hides the pill during
        // placement mode.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            _hideTimer.Interval = TimeSpan.FromMilliseconds(900);
            if (!_placementMode) Hide();
        };
        // Rendering is a static event, so the handler must be removed or it keeps firing for a
        // closed window.
        Closed += (_, _) => StopAnimating();
        SourceInitialized += (_, _) =>
        {
            _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle only exists after SourceInitialized, so the no-activate style is applied
            // here and not in the constructor; placement mode opened before the first show stays
            // activatable.
            SetInteractive(_placementMode);
        };
        // IsVisible is still false here, so this only scales and sets content visibility.
        RefreshSettings();
    }

    public void RefreshSettings()
    {
        ApplyScale();
        ApplyContentVisibility();
        // Placement mode is excluded so a settings change does not snap the pill away from where
        // the user is dragging it.
        if (IsVisible && !_placementMode) ShowAtSavedPosition();
    }

    public void ApplyScale()
    {
        // Example: Custom with CustomScale 2.0 clamps to 1.35, giving height round(64.8) = 65 and
        // corner radius 32.5; a custom value within 0.01 of 1 stays at 1.0.
        var scale = _settings.Overlay.Size switch
        {
            OverlaySize.Small => 0.84,
            OverlaySize.Large => 1.18,
            _ => 1.0
        };
        if (_settings.Overlay.Size == OverlaySize.Custom && Math.Abs(_settings.Overlay.CustomScale - 1) > 0.01)
            scale = Math.Clamp(_settings.Overlay.CustomScale, 0.75, 1.35);
        Pill.Height = Math.Round(48 * scale);
        // Half the height makes both ends fully round.
        Pill.CornerRadius = new CornerRadius(Pill.Height / 2);
        Pill.Padding = new Thickness(Math.Round(17 * scale), 0, Math.Round(17 * scale), 0);
        StateDot.Height = StateDot.Width = Math.Round(8 * scale);
        StateDot.Margin = new Thickness(0, 0, Math.Round(10 * scale), 0);
        StateText.FontSize = 14.5 * scale;
        PreviewText.FontSize = 13.5 * scale;
        _statusMinWidth = Math.Round(170 * scale);
        _compactMinWidth = Math.Round(106 * scale);
        foreach (var child in Bars.Children)
        {
            if (child is not System.Windows.Shapes.Rectangle bar) continue;
            // Width never drops below 3; at scale 0.75, 4 × 0.75 is exactly 3.
            bar.Width = Math.Max(3, Math.Round(4 * scale));
            bar.Height = Math.Round(22 * scale);
            bar.RadiusX = bar.RadiusY = bar.Width / 2;
        }
        // The minimum widths just changed, so they must be reapplied to Pill.
        ApplyContentVisibility();
    }

    public void PushLevel(float level) => _latestLevel = level;

    private void OnRender(object? sender, EventArgs e)
    {
        // Placement preview sets Listening, so the bars also animate there.
        if (!IsVisible || _state is not (SessionVisualState.Listening or SessionVisualState.Starting)) return;
        int index = 0;
        long movementClock = Environment.TickCount64;
        foreach (var child in Bars.Children)
        {
            if (child is not System.Windows.Shapes.Rectangle bar) continue;
            // Sine shimmer with a 90 ms-per-radian clock and 1.7 rad phase step per bar, so
            // factors range from 0.70 to 1.00; with animations off the factor is 1.
            var shimmer = AppThemeService.AnimationsEnabled ? 0.85f + 0.15f * (float)Math.Sin(movementClock / 90.0 + index * 1.7) : 1f;
            // Example: level 0.8 gives the center bar 0.8 and the first bar 0.8 × 0.55 = 0.44,
            // before shimmer.
            var target = Math.Clamp(_latestLevel * BarWeights[index] * shimmer, 0f, 1f);
            // Rises fast and falls slowly: from 0 toward 0.8 a bar reaches 0.44 in one frame,
            // while falling from 0.8 toward 0 it only drops to 0.704; with animations off it jumps
            // straight to target.
            _barLevels[index] = AppThemeService.AnimationsEnabled
                ? target > _barLevels[index]
                    ? _barLevels[index] + (target - _barLevels[index]) * 0.55f
                    : _barLevels[index] + (target - _barLevels[index]) * 0.12f
                : target;
            // Bars never shrink below 18% height; only rectangles carrying a ScaleTransform are
            // sized.
            if (bar.RenderTransform is ScaleTransform scale) scale.ScaleY = 0.18 + _barLevels[index] * 0.82;
            index++;
        }
    }

    public void SetState(SessionVisualState state, string? detail)
    {
        _state = state;
        // With ShowWhileListening off, every state except Error hides the pill, Done and Writing
        // included, unless placement mode is active.
        if (!_settings.Overlay.ShowWhileListening && state != SessionVisualState.Error && !_placementMode)
        {
            StopAnimating();
            Hide();
            return;
        }
        switch (state)
        {
            case SessionVisualState.Starting:
                _hideTimer.Stop();
                StateDot.Fill = (Brush)FindResource("AccentBrush");
                StateText.Text = "Starting";
                PreviewText.Visibility = Visibility.Collapsed;
                PreviewText.Text = string.Empty;
                Bars.Visibility = Visibility.Visible;
                ApplyContentVisibility();
                ShowAtSavedPosition();
                StartAnimating();
                break;
            case SessionVisualState.Listening:
                _hideTimer.Stop();
                StateDot.Fill = (Brush)FindResource("RecordBrush");
                StateText.Text = "Listening";
                PreviewText.Visibility = Visibility.Collapsed;
                PreviewText.Text = string.Empty;
                Bars.Visibility = Visibility.Visible;
                ApplyContentVisibility();
                ShowAtSavedPosition();
                StartAnimating();
                break;
            case SessionVisualState.Writing:
                StopAnimating();
                _hideTimer.Stop();
                StateDot.Fill = (Brush)FindResource("AccentBrush");
                StateText.Text = "Writing";
                Bars.Visibility = Visibility.Collapsed;
                ApplyContentVisibility();
                // An already-visible pill keeps its spot; CurrentNativeRect is read before
                // ReanchorAfterLayout runs its layout pass, so it is the size before the text
                // change.
                if (!IsVisible) ShowAtSavedPosition();
                else ReanchorAfterLayout(CurrentNativeRect());
                break;
            case SessionVisualState.Done:
                StopAnimating();
                StateDot.Fill = (Brush)FindResource("SuccessBrush");
                StateText.Text = "Done";
                Bars.Visibility = Visibility.Collapsed;
                PreviewText.Visibility = Visibility.Collapsed;
                ApplyContentVisibility();
                // The rect argument is taken before the layout pass, so the width change is
                // measured against the old size.
                ReanchorAfterLayout(CurrentNativeRect());
                _hideTimer.Stop();
                // An error shown earlier may have left the longer interval.
                _hideTimer.Interval = TimeSpan.FromMilliseconds(900);
                _hideTimer.Start();
                break;
            case SessionVisualState.Error:
                // A null detail falls back to the generic message.
                ShowError(detail ?? "Something went wrong");
                break;
            default:
                StopAnimating();
                // Idle and any other state hide the pill, except during placement mode.
                if (!_placementMode) Hide();
                break;
        }
    }

    public void ShowPreview(string text)
    {
        // A preview never opens the pill by itself; it only fills one that is already showing.
        if (!_settings.Overlay.ShowLivePreview || !IsVisible || string.IsNullOrWhiteSpace(text)) return;
        var before = CurrentNativeRect();
        // Keeps the tail: a 130-character text becomes an ellipsis plus its last 100 characters.
        PreviewText.Text = text.Length <= 100 ? text : "…" + text[^100..];
        PreviewText.Visibility = Visibility.Visible;
        ApplyContentVisibility();
        ReanchorAfterLayout(before);
    }

    /// <summary>
    /// Forces the status text and its wider minimum width regardless of ShowStatusText, and sets
    /// _state first so later ApplyContentVisibility calls keep the text shown.
    /// </summary>
    public void ShowError(string message)
    {
        _state = SessionVisualState.Error;
        StopAnimating();
        StateDot.Fill = (Brush)FindResource("ErrorBrush");
        StateText.Text = message;
        StateText.Visibility = Visibility.Visible;
        Bars.Visibility = Visibility.Collapsed;
        PreviewText.Visibility = Visibility.Collapsed;
        Pill.MinWidth = _statusMinWidth;
        ShowAtSavedPosition();
        _hideTimer.Stop();
        _hideTimer.Interval = TimeSpan.FromMilliseconds(4500);
        _hideTimer.Start();
    }

    private void ApplyContentVisibility()
    {
        // Placement mode and errors always show the status text.
        bool showStatus = _placementMode || _state == SessionVisualState.Error || _settings.Overlay.ShowStatusText;
        StateText.Visibility = showStatus ? Visibility.Visible : Visibility.Collapsed;
        if (!_settings.Overlay.ShowLivePreview) PreviewText.Visibility = Visibility.Collapsed;
        // The margin separates the preview from the status text only when both are shown.
        PreviewText.Margin = StateText.Visibility == Visibility.Visible ? new Thickness(10, 0, 0, 0) : new Thickness(0);
        Pill.MinWidth = StateText.Visibility == Visibility.Visible ? _statusMinWidth : _compactMinWidth;
    }

    private void ShowAtSavedPosition()
    {
        // Showing first gives the window a handle and a size; UpdateLayout makes the native rect
        // match the current content.
        if (!IsVisible) Show();
        UpdateLayout();

        // Screenshot mode: place the window far off-screen without any position/clamping logic.
        if (App.ScreenshotMode)
        {
            Left = -20000;
            Top = -20000;
            return;
        }

        if (_handle == IntPtr.Zero) _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (_settings.Overlay.Placement == OverlayPlacement.Custom && ((_settings.Overlay.CustomXRatio is null && _settings.Overlay.CustomX != 0 && _settings.Overlay.CustomY != 0)))
        {
            // Legacy pixel settings migrate once to the monitor underneath the window's current top-left point.
            Left = _settings.Overlay.CustomX;
            Top = _settings.Overlay.CustomY;
            UpdateLayout();
            var rect = CurrentNativeRect();
            // The monitor is the one the window landed on after moving to the stored pixels.
            _currentMonitor = MonitorService.ForWindow(_handle);
            MoveClamped(rect, _currentMonitor);
            return;
        }

        // A saved monitor that is no longer found falls back to the active target.
        _currentMonitor = _settings.Overlay.Placement == OverlayPlacement.Custom
            ? MonitorService.Find(_settings.Overlay.CustomMonitorId) ?? MonitorService.ActiveTarget()
            : MonitorService.ActiveTarget();
        var native = CurrentNativeRect();
        var area = ToScreenRect(_currentMonitor);
        var origin = OverlayPlacementCalculator.Calculate(
            _settings.Overlay.Placement, area, Math.Max(1, native.Width), Math.Max(1, native.Height),
            _settings.Overlay.CustomXRatio, _settings.Overlay.CustomYRatio, 24
        );
        MonitorService.MoveWindow(_handle, (int)Math.Round(origin.X), (int)Math.Round(origin.Y), _placementMode);
        // The anchor depends on where the origin sits inside the monitor, and drives later
        // re-anchoring.
        _anchor = OverlayPlacementCalculator.AnchorFor(origin, area);
    }

    private void ReanchorAfterLayout(ScreenRect before)
    {
        // before must be read before the content changed; a default rect, returned when there is
        // no handle, has width 0 and skips the move.
        if (App.ScreenshotMode || _handle == IntPtr.Zero || before.Width <= 0) return;
        UpdateLayout();
        var after = CurrentNativeRect();
        if (after.Width <= 0 || after.Height <= 0) return;
        _currentMonitor = MonitorService.ForWindow(_handle);
        // Example: before X 1000 and width 200 growing to 300 gives 950 for Center, keeping the
        // center at 1100; Right gives 1200 − 300 = 900.
        double x = _anchor switch
        {
            HorizontalAnchor.Center => before.X + (before.Width - after.Width) / 2,
            HorizontalAnchor.Right => before.Right - after.Width,
            _ => before.X
        };
        // Y is kept and the result clamped to the monitor the window is on now.
        var moved = OverlayPlacementCalculator.Clamp(new ScreenRect(x, before.Y, after.Width, after.Height), ToScreenRect(_currentMonitor));
        MonitorService.MoveWindow(_handle, (int)Math.Round(moved.X), (int)Math.Round(moved.Y), _placementMode);
    }

    private void MoveClamped(ScreenRect rect, MonitorArea monitor)
    {
        var clamped = OverlayPlacementCalculator.Clamp(rect, ToScreenRect(monitor));
        MonitorService.MoveWindow(_handle, (int)Math.Round(clamped.X), (int)Math.Round(clamped.Y), _placementMode);
        _anchor = OverlayPlacementCalculator.AnchorFor(clamped, ToScreenRect(monitor));
    }

    private ScreenRect CurrentNativeRect()
    {
        // Callers treat the all-zero default as "no size yet".
        if (_handle == IntPtr.Zero) return default;
        var r = MonitorService.WindowRect(_handle);
        return new ScreenRect(r.Left, r.Top, r.Width, r.Height);
    }

    private static ScreenRect ToScreenRect(MonitorArea monitor)
        => new(monitor.Left, monitor.Top, monitor.Width, monitor.Height);

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // any completed drag, in or out of placement mode, saves a custom placement.
            DragMove();
            SaveCustomPlacement();
        }
        catch (InvalidOperationException) { }
    }

    private void SaveCustomPlacement()
    {
        if (_handle == IntPtr.Zero || App.ScreenshotMode) return;
        UpdateLayout();
        // Uses the Pill element's bounds rather than the window's, and picks the monitor under the
        // pill's center.
        var screenTopLeft = Pill.PointToScreen(new Point(0, 0));
        var screenBottomRight = Pill.PointToScreen(new Point(Pill.ActualWidth, Pill.ActualHeight));
        var pill = new ScreenRect(screenTopLeft.X, screenTopLeft.Y,
            Math.Max(1, screenBottomRight.X - screenTopLeft.X), Math.Max(1, screenBottomRight.Y - screenTopLeft.Y));
        _currentMonitor = MonitorService.ForPoint((int)(pill.X + pill.Width / 2), (int)(pill.Y + pill.Height / 2));
        var clamped = OverlayPlacementCalculator.Clamp(pill, ToScreenRect(_currentMonitor));
        // Stored as fractions of that monitor, along with its Id, which ShowAtSavedPosition feeds
        // back to Calculate.
        var ratios = OverlayPlacementCalculator.ToRatios(clamped, ToScreenRect(_currentMonitor));
        _settings.Overlay.Placement = OverlayPlacement.Custom;
        _settings.Overlay.CustomMonitorId = _currentMonitor.Id;
        _settings.Overlay.CustomXRatio = ratios.X;
        _settings.Overlay.CustomYRatio = ratios.Y;
        // Pixels are still written, but CustomXRatio is now non-null, so the legacy pixel branch
        // in ShowAtSavedPosition is no longer taken.
        _settings.Overlay.CustomX = Left;
        _settings.Overlay.CustomY = Top;
        _anchor = OverlayPlacementCalculator.AnchorFor(clamped, ToScreenRect(_currentMonitor));
        App.Current.SaveSettings();
    }

    public void PreviewPlacement()
    {
        // Repeated calls are ignored so the first snapshot is not overwritten by the preview
        // state.
        if (_placementMode) return;
        _stateBeforePlacement = _state;
        _wasVisibleBeforePlacement = IsVisible;
        _detailBeforePlacement = StateText.Text;
        _previewBeforePlacement = PreviewText.Visibility == Visibility.Visible ? PreviewText.Text : null;
        _placementMode = true;
        _hideTimer.Stop();
        PlacementControls.Visibility = Visibility.Visible;
        _state = SessionVisualState.Listening;
        StateText.Text = "Listening";
        StateDot.Fill = (Brush)FindResource("RecordBrush");
        Bars.Visibility = Visibility.Visible;
        PreviewText.Visibility = _settings.Overlay.ShowLivePreview ? Visibility.Visible : Visibility.Collapsed;
        PreviewText.Text = _settings.Overlay.ShowLivePreview ? "Your words can appear here" : string.Empty;
        // A fixed half level keeps the preview bars visibly moving.
        _latestLevel = .5f;
        ApplyContentVisibility();
        // No-activate is cleared before showing so Activate and Focus can take keyboard focus,
        // which Escape handling in OnPreviewKeyDown needs.
        SetInteractive(true);
        ShowAtSavedPosition();
        ShowActivated = true;
        Activate();
        Focus();
        StartAnimating();
    }

    private void OnPlacementDone(object sender, RoutedEventArgs e) => ExitPlacementMode();
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_placementMode && e.Key == Key.Escape)
        {
            e.Handled = true;
            ExitPlacementMode();
        }
    }

    private void ExitPlacementMode()
    {
        if (!_placementMode) return;
        // Saves the current position even if the pill was never dragged.
        SaveCustomPlacement();
        var previousState = _stateBeforePlacement;
        var wasVisible = _wasVisibleBeforePlacement;
        var detail = _detailBeforePlacement;
        var preview = _previewBeforePlacement;
        // Cleared before SetState so the normal hide rules apply again.
        _placementMode = false;
        StopAnimating();
        PlacementControls.Visibility = Visibility.Collapsed;
        ShowActivated = false;
        SetInteractive(false);
        // A pill that was hidden or idle before placement goes back to hidden.
        if (!wasVisible || previousState == SessionVisualState.Idle)
        {
            _state = previousState;
            PreviewText.Text = string.Empty;
            PreviewText.Visibility = Visibility.Collapsed;
            Hide();
        }
        else
        {
            SetState(previousState, detail);
            // SetState clears the preview for Listening and Starting, so the saved preview text is
            // put back afterwards.
            if (!string.IsNullOrWhiteSpace(preview) && previousState is SessionVisualState.Listening or SessionVisualState.Starting)
                ShowPreview(preview);
        }
    }
    private void SetInteractive(bool interactive)
    {
        // Before SourceInitialized there is no handle; that handler reapplies the style.
        if (_handle == IntPtr.Zero) return;
        // The tool-window bit is always added; only no-activate is toggled.
        var style = NativeMethods.GetWindowLong(_handle, GwlExStyle) | WsExToolWindow;
        style = interactive ? style & ~WsExNoActivate : style | WsExNoActivate;
        NativeMethods.SetWindowLong(_handle, GwlExStyle, style);
    }

    private void StartAnimating()
    {
        if (_renderingSubscribed) return;
        CompositionTarget.Rendering += OnRender;
        _renderingSubscribed = true;
    }

    private void StopAnimating()
    {
        if (!_renderingSubscribed) return;
        CompositionTarget.Rendering -= OnRender;
        _renderingSubscribed = false;
    }
}
