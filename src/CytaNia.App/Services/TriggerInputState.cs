/*
 * Tracks which key codes are down and turns raw key events into Pressed and Released edges for the
 * configured trigger. Pressed fires once, when the pressed set first matches the primary or
 * alternate binding. Released fires once, when a release leaves no binding matched. Repeated
 * downs, and ups of keys not held, return None, so auto-repeat produces no extra edges.
 */
using CytaNia.Core.Session;
using CytaNia.Core.Settings;

namespace CytaNia.App.Services;

/// <summary>
/// Pure codes-at-hand trigger state. Holding EITHER binding starts capture;
/// releasing while capture owns the gesture stops it. Unrelated presses are
/// ignored and therefore cannot stop an active session.
/// </summary>
public sealed class TriggerInputState
{
    private readonly HashSet<string> _pressed = new(StringComparer.OrdinalIgnoreCase);
    private string _primary = "CapsLock";
    private string? _alternate;
    private bool _bindingActive;

    /// <summary>
    /// Returns an array copy, so callers can neither change the internal set nor see its later
    /// changes.
    /// </summary>
    public IReadOnlyCollection<string> PressedCodes => _pressed.ToArray();

    public void UpdateBinding(TriggerBinding binding)
    {
        _primary = TriggerCode.Canonicalize(binding.Code, "CapsLock");
        _alternate = string.IsNullOrWhiteSpace(binding.AlternateCode)
            ? null
            : TriggerCode.Canonicalize(binding.AlternateCode, "CapsLock");
        // Clearing state on rebinding drops any gesture held under the old binding, so it cannot
        // produce an edge against the new one.
        Reset();
    }

    public TriggerEdge Apply(string code, bool isDown)
    {
        if (isDown)
        {
            if (!_pressed.Add(code)) return TriggerEdge.None;
            if (_bindingActive || !MatchesAny()) return TriggerEdge.None;
            _bindingActive = true;
            return TriggerEdge.Pressed;
        }

        if (!_pressed.Remove(code)) return TriggerEdge.None;
        // Released needs an active gesture and no remaining match, so releasing an extra key while
        // a binding still matches returns None and capture continues.
        if (!_bindingActive || MatchesAny()) return TriggerEdge.None;
        _bindingActive = false;
        return TriggerEdge.Released;
    }

    public void Reset()
    {
        _pressed.Clear();
        _bindingActive = false;
    }

    private bool MatchesAny()
    {
        if (TriggerCode.Matches(_primary, _pressed)) return true;
        return _alternate is not null && TriggerCode.Matches(_alternate, _pressed);
    }
}
