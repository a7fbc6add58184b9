/*
 * Holds one trigger binding together with its safety value.
 */
using CytaNia.Core.Settings;
using CytaNia.Core.Session;
using CytaNia.Platform.Input;
using CytaNia.TriggerPicker;

namespace CytaNia.App.Services;

/// <summary>
/// Record equality compares both positional members.
/// </summary>
public sealed record TriggerCaptureCandidate(TriggerBinding Binding, TriggerSafety Safety);
