namespace CytaNia.Platform.Input;

/// <summary>Maps low-level hook data to TriggerCode names; null for inputs a trigger cannot use.</summary>
internal static class InputCodes
{
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private const int WmMButtonDown = 0x0207;
    private const int WmMButtonUp = 0x0208;
    private const int WmXButtonDown = 0x020B;
    private const int WmXButtonUp = 0x020C;

    /// <summary>
    /// A virtual-key code as a TriggerCode name. Enter with the extended flag is the keypad's
    /// Enter; the hook already reports left and right modifiers apart.
    /// </summary>
    public static string? FromVirtualKey(uint vk, bool extended) => vk switch
    {
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => extended ? "NumpadEnter" : "Enter",
        0x13 => "Pause",
        0x14 => "CapsLock",
        0x1B => "Escape",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "ArrowLeft",
        0x26 => "ArrowUp",
        0x27 => "ArrowRight",
        0x28 => "ArrowDown",
        0x2C => "PrintScreen",
        0x2D => "Insert",
        0x2E => "Delete",
        >= 0x30 and <= 0x39 => $"Digit{vk - 0x30}",
        >= 0x41 and <= 0x5A => $"Key{(char)vk}",
        0x5B => "MetaLeft",
        0x5C => "MetaRight",
        0x5D => "ContextMenu",
        >= 0x60 and <= 0x69 => $"Numpad{vk - 0x60}",
        0x6A => "NumpadMultiply",
        0x6B => "NumpadAdd",
        0x6D => "NumpadSubtract",
        0x6E => "NumpadDecimal",
        0x6F => "NumpadDivide",
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        0x91 => "ScrollLock",
        0xA0 => "ShiftLeft",
        0xA1 => "ShiftRight",
        0xA2 => "ControlLeft",
        0xA3 => "ControlRight",
        0xA4 => "AltLeft",
        0xA5 => "AltRight",
        0xBA => "Semicolon",
        0xBB => "Equal",
        0xBC => "Comma",
        0xBD => "Minus",
        0xBE => "Period",
        0xBF => "Slash",
        0xC0 => "Backquote",
        0xDB => "BracketLeft",
        0xDC => "Backslash",
        0xDD => "BracketRight",
        0xDE => "Quote",
        _ => null,
    };

    /// <summary>
    /// A low-level mouse message as a button name and direction; moves and wheels give null.
    /// X buttons carry their number in the high word of the mouse data.
    /// </summary>
    public static (string Code, bool IsDown)? FromMouseMessage(int message, uint mouseData) => message switch
    {
        WmLButtonDown or WmLButtonUp => ("LeftButton", message == WmLButtonDown),
        WmRButtonDown or WmRButtonUp => ("RightButton", message == WmRButtonDown),
        WmMButtonDown or WmMButtonUp => ("MiddleButton", message == WmMButtonDown),
        WmXButtonDown or WmXButtonUp when (mouseData >> 16) is 1 or 2
            => ($"XButton{mouseData >> 16}", message == WmXButtonDown),
        _ => null,
    };
}
