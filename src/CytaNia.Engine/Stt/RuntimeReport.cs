namespace CytaNia.Engine.Stt;

/// <summary>
/// The resolved native runtime — which backend, which device, which index.
/// </summary>
public sealed record RuntimeReport(string Backend, string DeviceName, int? DeviceIndex, string RawInfo);
