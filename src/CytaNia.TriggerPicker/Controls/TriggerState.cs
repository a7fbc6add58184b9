/*
 * Four trigger states, each with an explicit numeric value.
 */
namespace CytaNia.TriggerPicker.Controls
{
    public enum TriggerState
    {
        Normal = 0,
        Optional = 1,
        Detected = 2,
        Selected = 3
    }
}
