namespace CytaNia.Engine.Stt;

/// <summary>A Vulkan adapter the runtime can use.</summary>
public sealed record VulkanDevice(int Index, string Name, VulkanDeviceType Type);
