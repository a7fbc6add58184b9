/*
 * Turns trigger bindings, text like "ControlLeft+KeyA" with at most one non-modifier key, into one
 * canonical form, and uses that parsed form to match pressed keys, grade how risky a binding is
 * and build a readable label. Parse is the shared entry point: Canonicalize, Matches,
 * ClassifySafety and Describe all call it first and fall back to a default, false, Forbidden or
 * "Unknown trigger" when it returns null. TriggerInterpreter is separate and stateful: callers
 * feed it press and release events in order, and it answers whether listening should start, stop
 * or stay as it is.
 */
using System.Linq;
using CytaNia.Core.Settings;

namespace CytaNia.Core.Session;

public sealed class TriggerInterpreter
{
    /// <summary>
    /// The press-and-release cycle; one phase is shared by all three modes, so the same mode should
    /// be passed to every call on an instance.
    /// </summary>
    private enum Phase
    {
        Idle,
        PressedFromIdle,
        Latched,
        PressedWhileLatched
    }

    /// <summary>
    /// In Adaptive mode, a press held at least this long acts as push-to-talk; a shorter press
    /// latches listening on instead.
    /// </summary>
    public long HoldThresholdMs { get; init; } = 350;
    private Phase _phase;
    private long _pressAtMs;

    /// <summary>
    /// In Toggle mode, each press flips between Idle and Latched. In Hold mode, a press starts
    /// listening only from Idle. In Adaptive mode, a press from Idle starts listening and records
    /// the time, and a press while latched only marks that the next release should stop.
    /// </summary>
    public TriggerAction OnPressed(long nowMs, TriggerActivationMode mode = TriggerActivationMode.Adaptive)
    {
        if (mode == TriggerActivationMode.Toggle)
        {
            if (_phase == Phase.Idle)
            {
                _phase = Phase.Latched;
                return TriggerAction.StartListening;
            }

            if (_phase == Phase.Latched)
            {
                _phase = Phase.Idle;
                return TriggerAction.StopListening;
            }

            return TriggerAction.None;
        }

        if (mode == TriggerActivationMode.Hold)
        {
            if (_phase != Phase.Idle) return TriggerAction.None;
            _phase = Phase.PressedFromIdle;
            _pressAtMs = nowMs;
            return TriggerAction.StartListening;
        }

        // Adaptive path; presses in the two Pressed phases are ignored, so repeated key-down
        // events do nothing.
        switch (_phase)
        {
            case Phase.Idle:
                _phase = Phase.PressedFromIdle;
                _pressAtMs = nowMs;
                return TriggerAction.StartListening;
            case Phase.Latched:
                _phase = Phase.PressedWhileLatched;
                return TriggerAction.None;
            default:
                return TriggerAction.None;
        }
    }

    /// <summary>
    /// Release is the only event that ends a Hold session or an Adaptive press; Toggle ignores
    /// releases entirely.
    /// </summary>
    public TriggerAction OnReleased(long nowMs, TriggerActivationMode mode = TriggerActivationMode.Adaptive)
    {
        if (mode == TriggerActivationMode.Toggle) return TriggerAction.None;
        if (mode == TriggerActivationMode.Hold)
        {
            if (_phase != Phase.PressedFromIdle) return TriggerAction.None;
            _phase = Phase.Idle;
            return TriggerAction.StopListening;
        }

        switch (_phase)
        {
            case Phase.PressedFromIdle:
                // With the 350 ms default, a press at 1000 and release at 1400 gives 400, so
                // listening stops; a release at 1200 gives 200, so the phase latches and listening
                // continues until the next press and release.
                if (ElapsedMilliseconds(_pressAtMs, nowMs) >= HoldThresholdMs)
                {
                    _phase = Phase.Idle;
                    return TriggerAction.StopListening;
                }
                _phase = Phase.Latched;
                return TriggerAction.None;
            case Phase.PressedWhileLatched:
                _phase = Phase.Idle;
                return TriggerAction.StopListening;
            default:
                return TriggerAction.None;
        }
    }

    /// <summary>
    /// Resets to Idle after listening ends by some other route, so the next press starts a new
    /// session instead of being read as a stop.
    /// </summary>
    public void NotifyStoppedExternally() => _phase = Phase.Idle;

    /// <summary>
    /// Uses only the low 32 bits, so a timestamp that wraps still gives the right gap: start
    /// 4294967290 and end 4294967300 give 10. An end earlier than start gives a value near 2^32,
    /// not a negative one.
    /// </summary>
    private static long ElapsedMilliseconds(long start, long end) => unchecked((uint)end - (uint)start);
}

public static class TriggerCode
{
    /// <summary>
    /// Array index is the sort rank for modifiers in canonical output, so Control comes before
    /// Shift, then Alt, then Meta.
    /// </summary>
    private static readonly string[] ModifierOrder =
    [
        "ControlLeft", "ControlRight",
        "ShiftLeft", "ShiftRight",
        "AltLeft", "AltRight",
        "MetaLeft", "MetaRight"
    ];

    private static readonly string[] KnownBaseCodes =
    [
        "CapsLock", "Escape", "Tab", "Space", "Enter", "NumpadEnter",
        "Backspace", "Insert", "Delete", "Home", "End", "PageUp", "PageDown",
        "ArrowLeft", "ArrowUp", "ArrowRight", "ArrowDown",
        "PrintScreen", "ScrollLock", "Pause", "ContextMenu",
        "Semicolon", "Equal", "Comma", "Minus", "Period", "Slash",
        "Backquote", "BracketLeft", "Backslash", "BracketRight", "Quote",
        "NumpadDivide", "NumpadMultiply", "NumpadSubtract", "NumpadAdd", "NumpadDecimal",
        "LeftButton", "RightButton", "MiddleButton", "XButton1", "XButton2"
    ];

    /// <summary>
    /// Returns null for blank input, any unsupported part or more than one non-modifier key. Parts
    /// are compared without regard to case, and repeats are dropped. "keya + controlleft" becomes
    /// "ControlLeft+KeyA", and a binding made only of modifiers is also valid.
    /// </summary>
    public static ParsedTriggerCode? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (parts.Length == 0 || parts.Any(part => !IsSupportedCode(part))) return null;

        var modifiers = parts.Where(IsModifier)
            .OrderBy(ModifierRank)
            .ThenBy(part => part, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var bases = parts.Where(part => !IsModifier(part)).ToArray();
        // Two non-modifier keys such as "KeyA+KeyB" are rejected, not reduced to one.
        if (bases.Length > 1) return null;
        string? baseCode = bases.SingleOrDefault();
        var ordered = modifiers.Concat(baseCode is null ? [] : [CanonicalCase(baseCode)]);
        return new ParsedTriggerCode(string.Join('+', ordered.Select(CanonicalCase)), modifiers.Select(CanonicalCase).ToArray(), baseCode is null ? null : CanonicalCase(baseCode));
    }

    public static string Canonicalize(string? value, string fallback = "CapsLock")
        => Parse(value)?.Canonical ?? fallback;

    /// <summary>
    /// Left and right variants are folded together on both sides, so a ControlLeft binding is also
    /// met by ControlRight. Extra pressed keys do not stop a match.
    /// </summary>
    public static bool Matches(string? binding, IEnumerable<string> pressedCodes)
    {
        var parsed = Parse(binding);
        if (parsed is null) return false;
        var down = pressedCodes.Select(NormalizeForMatch).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return parsed.Parts.All(part => down.Contains(NormalizeForMatch(part)));
    }

    /// <summary>
    /// Unparsable bindings and any using Escape or the left or right mouse button are Forbidden.
    /// Any modifier plus a key is Safe. A lone key or lone modifier is Safe only for MiddleButton
    /// or F13 to F24, and otherwise RequiresConfirmation.
    /// </summary>
    public static TriggerSafety ClassifySafety(string? value)
    {
        var parsed = Parse(value);
        if (parsed is null) return TriggerSafety.Forbidden;
        if (parsed.Parts.Any(part => part.Equals("Escape", StringComparison.OrdinalIgnoreCase) ||
                                      part.Equals("LeftButton", StringComparison.OrdinalIgnoreCase) ||
                                      part.Equals("RightButton", StringComparison.OrdinalIgnoreCase)))
        {
            return TriggerSafety.Forbidden;
        }

        if (parsed.Modifiers.Count > 0 && parsed.BaseCode != null) return TriggerSafety.Safe;
        // Two or more modifiers with no key leave an empty string, which matches neither test
        // below, so "ControlLeft+ShiftLeft" needs confirmation.
        string @base = parsed.BaseCode ?? (parsed.Modifiers.Count == 1 ? parsed.Modifiers[0] : string.Empty);
        // Plain equality works because Parse has already put every part into canonical case.
        if (@base == "MiddleButton") return TriggerSafety.Safe;
        if (@base.Length >= 2 && @base[0] == 'F' && int.TryParse(@base.AsSpan(1), out int f) && f is >= 13 and <= 24)
            return TriggerSafety.Safe;
        return TriggerSafety.RequiresConfirmation;
    }

    public static string Describe(string? value)
    {
        var parsed = Parse(value);
        if (parsed is null) return "Unknown trigger";
        return string.Join(" + ", parsed.Parts.Select(DescribePart));
    }

    public static bool IsModifier(string code) => ModifierOrder.Any(modifier => modifier.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts modifiers, the fixed list, KeyA to KeyZ, Digit0 to Digit9, F1 to F24 and Numpad0 to
    /// Numpad9, in any letter case.
    /// </summary>
    public static bool IsSupportedCode(string code)
    {
        if (IsModifier(code) ||
            KnownBaseCodes.Any(known => known.Equals(code, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (code.Length == 4 && code.StartsWith("Key", StringComparison.OrdinalIgnoreCase))
        {
            var letter = char.ToUpperInvariant(code[3]);
            if (letter is >= 'A' and <= 'Z') return true;
        }

        if (code.Length == 6 && code.StartsWith("Digit", StringComparison.OrdinalIgnoreCase) && char.IsAsciiDigit(code[5]))
            return true;
        // The number is parsed, not matched as text, so "F05" is accepted as function key 5.
        if (code.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(code.AsSpan(1), out int f) && f is >= 1 and <= 24)
            return true;
        return code.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase) && code.Length == 7 && char.IsAsciiDigit(code[6]);
    }

    /// <summary>
    /// Drops the Left or Right suffix of a modifier by prefix, keeping only the family name; other
    /// codes pass through unchanged.
    /// </summary>
    public static string NormalizeForMatch(string code)
    {
        if (code.StartsWith("Control", StringComparison.OrdinalIgnoreCase)) return "Control";
        if (code.StartsWith("Shift", StringComparison.OrdinalIgnoreCase)) return "Shift";
        if (code.StartsWith("Alt", StringComparison.OrdinalIgnoreCase)) return "Alt";
        if (code.StartsWith("Meta", StringComparison.OrdinalIgnoreCase)) return "Meta";
        return code;
    }

    /// <summary>
    /// Ranks a modifier by its place in ModifierOrder; codes not in that list all share the largest
    /// value.
    /// </summary>
    private static int ModifierRank(string code)
    {
        for (int i = 0; i < ModifierOrder.Length; i++)
            if (ModifierOrder[i].Equals(code, StringComparison.OrdinalIgnoreCase)) return i;
        return int.MaxValue;
    }

    /// <summary>
    /// Turns any accepted spelling into its one canonical form, so "digit7" becomes "Digit7" and
    /// "f05" becomes "F5"; anything not recognized is returned as given.
    /// </summary>
    private static string CanonicalCase(string code)
    {
        var modifier = ModifierOrder.FirstOrDefault(item => item.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (modifier != null) return modifier;
        if (code.StartsWith("key", StringComparison.OrdinalIgnoreCase) && code.Length == 4)
            return "Key" + char.ToUpperInvariant(code[3]);
        if (code.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && code.Length == 6)
            return "Digit" + code[5];
        var known = KnownBaseCodes.FirstOrDefault(item => item.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        if (code.StartsWith("f", StringComparison.OrdinalIgnoreCase) && int.TryParse(code.AsSpan(1), out int f))
            return $"F{f}";
        if (code.StartsWith("numpad", StringComparison.OrdinalIgnoreCase) && code.Length == 7 && char.IsAsciiDigit(code[6]))
            return "Numpad" + code[6];
        return code;
    }

    /// <summary>
    /// Gives a friendly name for modifiers, Caps Lock, Space and mouse buttons, just the character
    /// for letter and digit keys, and the canonical code itself for the rest, such as "F13" or
    /// "Escape".
    /// </summary>
    private static string DescribePart(string code) => code switch
    {
        "ControlLeft" => "Left Ctrl",
        "ControlRight" => "Right Ctrl",
        "ShiftLeft" => "Left Shift",
        "ShiftRight" => "Right Shift",
        "AltLeft" => "Left Alt",
        "AltRight" => "Right Alt",
        "MetaLeft" => "Left Windows",
        "MetaRight" => "Right Windows",
        "CapsLock" => "Caps Lock",
        "Space" => "Spacebar",
        "LeftButton" => "Left mouse button",
        "RightButton" => "Right mouse button",
        "MiddleButton" => "Middle mouse button",
        "XButton1" => "Back mouse button",
        "XButton2" => "Forward mouse button",
        _ when code.StartsWith("Key", StringComparison.OrdinalIgnoreCase) && code.Length == 4 => code[3].ToString(),
        _ when code.StartsWith("Digit", StringComparison.OrdinalIgnoreCase) && code.Length == 6 => code[5].ToString(),
        _ => code
    };
}
