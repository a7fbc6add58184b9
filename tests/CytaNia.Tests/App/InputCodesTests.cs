/*
 * Feeds every virtual-key value and a few mouse messages through InputCodes and checks the names
 * that come back against TriggerCode's vocabulary, their uniqueness, and expected names for a
 * sample of keys and buttons.
 */
using CytaNia.Core.Session;
using CytaNia.Platform.Input;

namespace CytaNia.Tests.App;

/// <summary>The hook's key and button names must be TriggerCode names, or a pressed trigger never matches.</summary>
public class InputCodesTests
{
    [Fact]
    public void HookInputsMapToDistinctSupportedTriggerCodes()
    {
        // Values 0–255 cover the whole virtual-key byte range; keys with no name come back null,
        // and OfType drops them before the checks.
        var keys = Enumerable.Range(0, 256)
            .Select(vk => InputCodes.FromVirtualKey((uint)vk, extended: false))
            .OfType<string>()
            .ToList();
        // The code itself is passed as the failure message, so a rejected name shows up in the
        // test output.
        Assert.All(keys, code => Assert.True(TriggerCode.IsSupportedCode(code), code));
        // If two keys share a name, even one that differs only in case, the distinct count drops
        // below the full count.
        Assert.Equal(keys.Count, keys.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Expected names line up with the (code, extended) pairs by position, and the last pair
        // shows that the extended flag turns Enter into NumpadEnter.
        Assert.Equal(
            ["KeyQ", "Digit7", "F24", "Numpad3", "ControlRight", "CapsLock", "NumpadEnter"],
            [.. new (uint Vk, bool Extended)[] { (0x51, false), (0x37, false), (0x87, false), (0x63, false), (0xA3, false), (0x14, false), (0x0D, true) }
                .Select(key => InputCodes.FromVirtualKey(key.Vk, key.Extended))]);
        Assert.Null(InputCodes.FromVirtualKey(0x90, extended: false)); // NumLock cannot be a trigger

        // The high word of the second argument picks the X button (2u << 16 gives XButton2, 1u <<
        // 16 gives XButton1), and the flag reports press versus release.
        Assert.Equal(("XButton2", true), InputCodes.FromMouseMessage(0x020B, 2u << 16));
        Assert.Equal(("XButton1", false), InputCodes.FromMouseMessage(0x020C, 1u << 16));
        Assert.Equal(("MiddleButton", true), InputCodes.FromMouseMessage(0x0207, 0));
        Assert.Null(InputCodes.FromMouseMessage(0x020A, 120u << 16)); // wheel
    }
}
