using System.Runtime.InteropServices;
using CytaNia.App;
using CytaNia.Engine.Stt;

namespace CytaNia.Platform.Diagnostics;

/// <summary>
/// Anonymous hardware summary for telemetry: no user, machine or path names. GPU names are
/// product names as Vulkan reports them.
/// </summary>
public sealed record DeviceProfileSnapshot(
    string OsVersion,
    string Architecture,
    int LogicalCores,
    int MemoryGb,
    int DisplayCount,
    IReadOnlyList<string> Gpus);

public static class DeviceProfile
{
    private const int MonitorCountMetric = 80;

    /// <summary>Reads the current device summary; may throw, the caller treats that as no profile.</summary>
    public static DeviceProfileSnapshot Collect() => new(
        Environment.OSVersion.Version.ToString(),
        RuntimeInformation.OSArchitecture.ToString(),
        Environment.ProcessorCount,
        (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024)),
        NativeMethods.GetSystemMetrics(MonitorCountMetric),
        VulkanDeviceSelector.Devices.Select(device => $"{device.Type}: {device.Name}").ToArray());
}
