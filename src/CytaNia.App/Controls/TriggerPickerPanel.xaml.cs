using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CytaNia.Core.Session;
using CytaNia.Platform.Input;
using CytaNia.TriggerPicker.Controls;

namespace CytaNia.App.Controls;

/// <summary>
/// Hosts the keyboard, mouse and extra-button graphics of CytaNia.TriggerPicker: a click proposes
/// a talk button, pressed inputs show Detected and the current choice shows Selected.
/// </summary>
public partial class TriggerPickerPanel : UserControl
{
    private readonly GraphicBase[] _graphics;
    private string? _shownCode;
    private bool _indexed;

    /// <summary>Raised only when the user picks a control, never for <see cref="ShowCode"/>.</summary>
    public event EventHandler<TriggerPickerSelectionEventArgs>? CandidateChosen;

    public TriggerPickerPanel()
    {
        InitializeComponent();
        _graphics = [KeyboardPart, MousePart, ExtrasPart];
        foreach (var graphic in _graphics)
        {
            // Each control's code is its x:Name without "key_"/"mouse_"; a code no binding can hold
            // stays visible but greyed out.
            foreach (var control in ((Panel)graphic.Content).Children.OfType<SelectableControl>())
            {
                var code = control.Name[(control.Name.IndexOf('_') + 1)..];
                var supported = TriggerCode.IsSupportedCode(code);
                SelectableControl.SetCode(control, code);
                SelectableControl.SetDisplay(control, supported ? TriggerCode.Describe(code) : code);
                control.IsEnabled = supported;
            }
            graphic.SelectionChanged += OnGraphicSelectionChanged;
        }
        // The graphics index their controls on Loaded, which finds none while the picker sits in a
        // collapsed step. Index once it is first shown and laid out, then show the choice again.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_indexed)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, IndexGraphics);
        };
    }

    /// <summary>Shows <paramref name="code"/> (parts joined by '+') as the selection, without raising CandidateChosen.</summary>
    public void ShowCode(string? code)
    {
        _shownCode = code;
        foreach (var graphic in _graphics)
            graphic.ClearSelection();
        foreach (var part in (code ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Find(part)?.Select();
    }

    /// <summary>Marks a pressed input Detected while it is held.</summary>
    public void Observe(RawInputEvent input)
    {
        if (Find(input.Code) is not { } control)
            return;
        if (input.IsDown)
            control.MarkDetected();
        else if (control.State == TriggerState.Detected)
            control.Clear();
    }

    /// <summary>Marks the inputs a running capture has seen so far.</summary>
    public void ShowCaptureProgress(IReadOnlyCollection<string> codes)
    {
        foreach (var code in codes)
            Find(code)?.MarkDetected();
    }

    private SelectableControl? Find(string code) =>
        KeyboardPart.Find("key-" + code) ?? MousePart.Find("mouse-" + code) ?? ExtrasPart.Find("mouse-" + code);

    private void IndexGraphics()
    {
        _indexed = _graphics.All(graphic => graphic.Controls.Count > 0);
        ShowCode(_shownCode);
    }

    private void OnGraphicSelectionChanged(object? sender, GraphicBase.SelectionEventArgs e)
    {
        var code = e.Id[(e.Id.IndexOf('-') + 1)..];
        // Escape and the main clicks stay reserved; any other mouse button is an explicit choice;
        // a key still asks for confirmation because it also types.
        var safety = TriggerCode.ClassifySafety(code) == TriggerSafety.Forbidden ? TriggerSafety.Reserved
            : e.Id.StartsWith("mouse-", StringComparison.Ordinal) ? TriggerSafety.Mouse
            : TriggerSafety.ConfirmationRequired;
        CandidateChosen?.Invoke(this, new TriggerPickerSelectionEventArgs(code, safety));
    }
}
