using CytaNia.Core.Session;

namespace CytaNia.App.Controls;

/// <summary>
/// A talk button the user picked in <see cref="TriggerPickerPanel"/>: its trigger code (parts joined
/// by '+') and how safe it is to bind.
/// </summary>
public sealed class TriggerPickerSelectionEventArgs(string code, TriggerSafety safety) : EventArgs
{
    public string Code { get; } = code;
    public TriggerSafety Safety { get; } = safety;
}
