/*
 * Lists the machine's Vulkan physical devices by calling the Vulkan loader directly, then picks
 * one to run on. Enumeration runs once, on the first read of Devices, and the result is kept for
 * the rest of the process. SelectBest first honours a numeric CYTANIA_GPU_DEVICE value, else ranks
 * the cached list through ChooseBest and Rank. If the loader library is missing or cannot be
 * loaded, the list is empty, so SelectBest returns null unless an override is set.
 */
using System.Runtime.InteropServices;

namespace CytaNia.Engine.Stt;

/// <summary>
/// Enumerates Vulkan physical devices independently of Whisper.net. Used to prefer a
/// discrete GPU on hybrid-graphics laptops where Vulkan otherwise reports the
/// integrated GPU as device 0.
/// </summary>
public static class VulkanDeviceSelector
{
    private const int VkSuccess = 0;
    private const int VkStructureTypeInstanceCreateInfo = 1;

    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers share one enumeration. Any exception
    /// that EnumerateSafely does not catch would be cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<VulkanDevice>> CachedDevices =
        new(EnumerateSafely, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>All Vulkan physical devices, in driver enumeration order. Empty when Vulkan is unavailable.</summary>
    public static IReadOnlyList<VulkanDevice> Devices => CachedDevices.Value;

    /// <summary>
    /// Picks the device to use: a CYTANIA_GPU_DEVICE override, else a discrete GPU,
    /// else an integrated GPU, else the first device Vulkan reports.
    /// </summary>
    public static VulkanDevice? SelectBest()
    {
        var overrideIndexText = Environment.GetEnvironmentVariable("CYTANIA_GPU_DEVICE");
        // An unset or non-numeric value falls through to ranking. A parsed index is used even when
        // no enumerated device has it, and then yields a made-up entry of type Other.
        if (int.TryParse(overrideIndexText, out var overrideIndex))
        {
            return Devices.FirstOrDefault(device => device.Index == overrideIndex)
                   ?? new VulkanDevice(overrideIndex, $"Vulkan device {overrideIndex} (override)", VulkanDeviceType.Other);
        }

        return ChooseBest(Devices);
    }

    public static VulkanDevice? ChooseBest(IEnumerable<VulkanDevice> devices)
    {
        // Sorts by rank, highest first, and breaks ties by enumeration order. Example: Integrated,
        // Discrete, Discrete rank 2, 3, 3, so the discrete device at position 1 wins. An empty
        // sequence gives null.
        return devices
            .Select((device, order) => (Device: device, Order: order))
            .OrderByDescending(item => Rank(item.Device.Type))
            .ThenBy(item => item.Order)
            .Select(item => item.Device)
            .FirstOrDefault();
    }

    /// <summary>
    /// VirtualGpu and Other tie at 1, so order decides between them. Unlisted enum values rank with
    /// Cpu at 0.
    /// </summary>
    private static int Rank(VulkanDeviceType type)
    {
        return type switch
        {
            VulkanDeviceType.DiscreteGpu => 3,
            VulkanDeviceType.IntegratedGpu => 2,
            VulkanDeviceType.VirtualGpu => 1,
            VulkanDeviceType.Other => 1,
            VulkanDeviceType.Cpu => 0,
            _ => 0
        };
    }

    private static IReadOnlyList<VulkanDevice> EnumerateSafely()
    {
        try
        {
            return Enumerate();
        }
        catch (DllNotFoundException)
        {
            return Array.Empty<VulkanDevice>();
        }
        catch (EntryPointNotFoundException)
        {
            return Array.Empty<VulkanDevice>();
        }
        catch (BadImageFormatException)
        {
            return Array.Empty<VulkanDevice>();
        }
        catch (ExternalException)
        {
            return Array.Empty<VulkanDevice>();
        }
    }

    private static IReadOnlyList<VulkanDevice> Enumerate()
    {
        var createInfo = new VkInstanceCreateInfo
        {
            StructureType = VkStructureTypeInstanceCreateInfo
        };

        // The create info is zero apart from its type, so no layers, extensions or application
        // info are requested.
        if (VkCreateInstance(ref createInfo, IntPtr.Zero, out var instance) != VkSuccess || instance == IntPtr.Zero)
        {
            return Array.Empty<VulkanDevice>();
        }

        try
        {
            var count = 0u;
            // Two-call pattern: passing a null array asks only for the count, and the second call
            // fills an array of that size.
            if (VkEnumeratePhysicalDevices(instance, ref count, null) != VkSuccess || count == 0)
            {
                return Array.Empty<VulkanDevice>();
            }

            var physicalDevices = new IntPtr[count];
            if (VkEnumeratePhysicalDevices(instance, ref count, physicalDevices) != VkSuccess)
            {
                return Array.Empty<VulkanDevice>();
            }

            // VkPhysicalDeviceProperties: apiVersion, driverVersion, vendorID, deviceID,
            // deviceType (int32), then the 256-byte deviceName.
            var properties = Marshal.AllocHGlobal(2048);
            try
            {
                var devices = new List<VulkanDevice>((int)count);
                for (var i = 0; i < (int)count; i++)
                {
                    // The same buffer is overwritten for each device, so it must hold the whole
                    // structure the driver writes, not just the fields read below.
                    VkGetPhysicalDeviceProperties(physicalDevices[i], properties);

                    var deviceType = (VulkanDeviceType)(uint)Marshal.ReadInt32(properties, 16);
                    // The name is read as at most 256 bytes and cut at its first NUL, because the
                    // reused buffer keeps a longer earlier name's bytes after it.
                    var name = Marshal.PtrToStringUTF8(properties + 20, 256) ?? string.Empty;
                    name = name.Split('\0')[0].Trim();

                    // Index is the position in driver order, which is what the override matches
                    // against. A blank name becomes a generic label.
                    devices.Add(new VulkanDevice(i, string.IsNullOrWhiteSpace(name) ? $"Vulkan device {i}" : name, deviceType));
                }

                return devices;
            }
            finally
            {
                Marshal.FreeHGlobal(properties);
            }
        }
        finally
        {
            // Runs only after all property reads, because the physical-device handles belong to
            // this instance.
            VkDestroyInstance(instance, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Field order must match the native create-info layout, because the struct is passed by
    /// reference unchanged.
    /// </summary>
    private struct VkInstanceCreateInfo
    {
        public int StructureType;
        public IntPtr Next;
        public uint Flags;
        public IntPtr ApplicationInfo;
        public uint EnabledLayerCount;
        public IntPtr EnabledLayerNames;
        public uint EnabledExtensionCount;
        public IntPtr EnabledExtensionNames;
    }

    [DllImport("vulkan-1.dll", EntryPoint = "vkCreateInstance")]
    private static extern int VkCreateInstance(ref VkInstanceCreateInfo createInfo, IntPtr allocator, out IntPtr instance);

    [DllImport("vulkan-1.dll", EntryPoint = "vkDestroyInstance")]
    private static extern void VkDestroyInstance(IntPtr instance, IntPtr allocator);

    [DllImport("vulkan-1.dll", EntryPoint = "vkEnumeratePhysicalDevices")]
    private static extern int VkEnumeratePhysicalDevices(IntPtr instance, ref uint physicalDeviceCount, [Out] IntPtr[]? physicalDevices);

    [DllImport("vulkan-1.dll", EntryPoint = "vkGetPhysicalDeviceProperties")]
    private static extern void VkGetPhysicalDeviceProperties(IntPtr physicalDevice, IntPtr properties);
}
