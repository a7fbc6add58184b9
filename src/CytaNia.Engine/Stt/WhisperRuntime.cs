using System.Collections.Concurrent;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace CytaNia.Engine.Stt;

/// <summary>
/// Process-wide Whisper.net configuration. Must run before any WhisperFactory is created:
/// it selects the backend order and captures native log output.
/// </summary>
public static class WhisperRuntime
{
    private static readonly ConcurrentQueue<string> NativeLog = new();
    private static readonly object Gate = new();
    private static IDisposable? _logHandle;
    private static bool _initialized;
    private static VulkanDevice? _selectedDevice;
    private static bool _usingGpu;

    /// <summary>
    /// Configure the runtime. <paramref name="forcedBackend"/> is "Vulkan" or "Cpu" to
    /// pin one, or null to try Vulkan first and fall back to CPU. Idempotent.
    /// </summary>
    public static void Initialize(string? forcedBackend = null)
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            // Whisper.net tries the libraries in list order, so the default tries Vulkan first and
            // falls back to CPU when it fails to load.
            var order = new List<RuntimeLibrary>();
            switch (forcedBackend)
            {
                case "Vulkan":
                    order.Add(RuntimeLibrary.Vulkan);
                    break;
                case "Cpu":
                    order.Add(RuntimeLibrary.Cpu);
                    break;
                default:
                    order.Add(RuntimeLibrary.Vulkan);
                    order.Add(RuntimeLibrary.Cpu);
                    break;
            }

            // This must be set before the first factory loads a native library, or the order has
            // no effect.
            RuntimeOptions.RuntimeLibraryOrder = order;

            _logHandle = LogProvider.AddLogger((level, message) =>
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                NativeLog.Enqueue(message.Trim());
                // Keeps about the newest 400 lines; concurrent writers can overshoot the limit
                // briefly.
                while (NativeLog.Count > 400 && NativeLog.TryDequeue(out _))
                {
                }
            });

            _initialized = true;
        }
    }

    public static WhisperFactory CreateFactory(string modelPath, bool useGpu, int? gpuDevice = null)
    {
        // The runtime configures itself on first use, so callers need not call Initialize first.
        Initialize();

        lock (Gate)
        {
            VulkanDevice? selected = useGpu
                ? (gpuDevice is int explicitIndex
                    ? VulkanDeviceSelector.Devices.FirstOrDefault(device => device.Index == explicitIndex)
                      ?? new VulkanDevice(explicitIndex, $"Vulkan device {explicitIndex}", VulkanDeviceType.Other)
                    : VulkanDeviceSelector.SelectBest())
                : null;

            var options = WhisperFactoryOptions.Default;
            options.UseGpu = useGpu;
            // CPU use leaves device 0 in the options, which is unused while UseGpu is false.
            options.GpuDevice = selected?.Index ?? 0;
            options.UseFlashAttention = useGpu;

            var factory = WhisperFactory.FromPath(modelPath, options);
            // The device is recorded only after FromPath succeeds, so a failed load keeps the
            // previous report.
            _selectedDevice = selected;
            _usingGpu = useGpu;
            return factory;
        }
    }

    /// <summary>Name of the native library Whisper.net loaded, or "Unknown" when none is loaded.</summary>
    public static string LoadedBackend => RuntimeOptions.LoadedLibrary?.ToString() ?? "Unknown";

    /// <summary>
    /// Snapshot of what is actually running, useful in diagnostics. DeviceName is null
    /// when the backend is not Vulkan or no adapter name could be determined.
    /// </summary>
    public static RuntimeReport DescribeRuntime()
    {
        string backend;
        VulkanDevice? selected;
        lock (Gate)
        {
            // Without GPU the backend reads "Cpu" whatever library Whisper.net loaded.
            backend = _usingGpu ? LoadedBackend : "Cpu";
            selected = _selectedDevice;
        }

        var isVulkan = backend.Contains("Vulkan", StringComparison.OrdinalIgnoreCase);
        string? deviceName = isVulkan ? selected?.Name : null;
        int? deviceIndex = isVulkan ? selected?.Index : null;

        // Without a selected device name, fall back to the device reported in the native log.
        if (deviceName is null && isVulkan)
        {
            // Newest lines are searched first, so the most recent device message wins.
            foreach (var line in NativeLog.ToArray().Reverse())
            {
                var index = line.IndexOf("found device", StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    index = line.IndexOf("using device", StringComparison.OrdinalIgnoreCase);
                }

                if (index < 0)
                {
                    index = line.IndexOf("Device 0:", StringComparison.OrdinalIgnoreCase);
                }

                if (index < 0)
                {
                    continue;
                }

                // The name follows the matched phrase, not a logger prefix before it.
                deviceName = ExtractDeviceName(line[index..]);
                if (deviceName is not null)
                {
                    break;
                }
            }
        }

        string info;
        try
        {
            info = WhisperFactory.GetRuntimeInfo() ?? string.Empty;
        }
        catch (Exception)
        {
            info = string.Empty;
        }

        return new RuntimeReport(backend, deviceName, deviceIndex, info);
    }

    /// <summary>Native whisper/vulkan log lines captured since startup (bounded).</summary>
    public static IReadOnlyList<string> RecentNativeLog() => NativeLog.ToArray();

    private static string? ExtractDeviceName(string line)
    {
        var colon = line.IndexOf(':');
        // A line with no colon, or one that ends at the colon, has no name to take.
        if (colon < 0 || colon + 1 >= line.Length)
        {
            return null;
        }

        var rest = line[(colon + 1)..].Trim();

        // Drop detail that follows a parenthesis, and stray pipes at the ends.
        var cut = rest.IndexOf('(');
        var name = (cut > 0 ? rest[..cut] : rest).Trim().Trim('|').Trim();
        // Fragments of two characters or fewer are rejected, so the caller moves on to older
        // lines.
        return name.Length > 2 ? name : null;
    }
}
