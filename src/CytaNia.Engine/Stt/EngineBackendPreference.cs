namespace CytaNia.Engine.Stt;

/// <summary>
/// The stored backend choice ("Auto", "Cpu", "Vulkan" or "Vulkan:N") resolved into the runtime to
/// force, GPU use and the GPU device, so the three cannot disagree.
/// </summary>
public sealed record EngineBackendPreference(string? Runtime, bool UseGpu, int? GpuDevice)
{
    public static EngineBackendPreference Parse(string? preferredBackend)
    {
        var value = preferredBackend?.Trim() ?? string.Empty;
        if (value.Equals("Cpu", StringComparison.OrdinalIgnoreCase))
        {
            return new("Cpu", false, null);
        }
        if (value.Equals("Vulkan", StringComparison.OrdinalIgnoreCase))
        {
            return new("Vulkan", true, null);
        }
        if (value.StartsWith("Vulkan:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value["Vulkan:".Length..], out var device) && device >= 0)
        {
            return new("Vulkan", true, device);
        }
        // "Auto", empty or unknown: try Vulkan, then CPU, on the best device.
        return new(null, true, null);
    }
}
