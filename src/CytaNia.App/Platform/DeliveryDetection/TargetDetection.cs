namespace CytaNia.Platform.DeliveryDetection;

/// <summary>
/// Home of delivery-target detection. FocusTracker classifies targets (own app, terminal,
/// single-line field) inline, so this namespace holds no logic yet.
/// </summary>
internal static class TargetDetection;
