using System.Runtime.InteropServices;
using CytaNia.App;

namespace CytaNia.Platform.Text;

/// <summary>Synthesised key presses for the foreground window: the paste gesture and backspaces.</summary>
public static class KeyboardInput
{
    private const ushort VkBack = 0x08;
    private const ushort VkShift = 0x10;
    private const ushort VkControl = 0x11;
    private const ushort VkInsert = 0x2D;
    private const ushort VkV = 0x56;
    /// <summary>An unassigned key; tapping it keeps a released Alt or Windows key from opening a menu.</summary>
    private const ushort VkUnassigned = 0xE8;

    /// <summary>Left/right modifiers and whether each is an extended key.</summary>
    private static readonly (ushort Vk, bool Extended)[] Modifiers =
    [
        (0xA0, false), (0xA1, false), (0xA2, false), (0xA3, true),
        (0xA4, false), (0xA5, true), (0x5B, true), (0x5C, true),
    ];

    /// <summary>
    /// Sends <paramref name="gesture"/> in one SendInput call, only while <paramref name="hwnd"/>
    /// is the foreground window. True only when Windows accepted every event.
    /// </summary>
    public static bool TryPasteToForeground(nint hwnd, PasteGesture gesture)
    {
        if (hwnd == nint.Zero || NativeMethods.GetForegroundWindow() != hwnd) return false;
        var inputs = ReleaseHeldModifiers();
        var (modifiers, key, extended) = gesture switch
        {
            PasteGesture.CtrlShiftV => (new[] { VkControl, VkShift }, VkV, false),
            PasteGesture.ShiftInsert => (new[] { VkShift }, VkInsert, true),
            _ => (new[] { VkControl }, VkV, false),
        };
        inputs.AddRange(modifiers.Select(vk => NativeMethods.Key(vk, up: false)));
        inputs.Add(NativeMethods.Key(key, up: false, extended));
        inputs.Add(NativeMethods.Key(key, up: true, extended));
        inputs.AddRange(Enumerable.Reverse(modifiers).Select(vk => NativeMethods.Key(vk, up: true)));
        return Send(inputs);
    }

    /// <summary>Presses Backspace <paramref name="count"/> times, only while <paramref name="hwnd"/> is in front.</summary>
    public static bool SendBackspaces(nint hwnd, int count)
    {
        if (hwnd == nint.Zero || count <= 0 || NativeMethods.GetForegroundWindow() != hwnd) return false;
        var inputs = ReleaseHeldModifiers();
        for (var i = 0; i < count; i++)
        {
            inputs.Add(NativeMethods.Key(VkBack, up: false));
            inputs.Add(NativeMethods.Key(VkBack, up: true));
        }
        return Send(inputs);
    }

    /// <summary>
    /// Key-ups for modifiers the user still holds (a held Ctrl or Alt trigger would change the
    /// chord or turn Backspace into word deletion).
    /// </summary>
    private static List<NativeMethods.INPUT> ReleaseHeldModifiers()
    {
        var held = Modifiers.Where(modifier => (GetAsyncKeyState(modifier.Vk) & 0x8000) != 0).ToArray();
        var inputs = new List<NativeMethods.INPUT>();
        if (held.Any(modifier => modifier.Vk is 0xA4 or 0xA5 or 0x5B or 0x5C))
        {
            inputs.Add(NativeMethods.Key(VkUnassigned, up: false));
            inputs.Add(NativeMethods.Key(VkUnassigned, up: true));
        }
        inputs.AddRange(held.Select(modifier => NativeMethods.Key(modifier.Vk, up: true, modifier.Extended)));
        return inputs;
    }

    private static bool Send(List<NativeMethods.INPUT> inputs)
    {
        var array = inputs.ToArray();
        return NativeMethods.SendInput((uint)array.Length, array, Marshal.SizeOf<NativeMethods.INPUT>()) == array.Length;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int virtualKey);
}
