/*
 * Explicit uint values 0 to 4 let a raw numeric device type cast straight to a member.
 */
namespace CytaNia.Engine.Stt;

public enum VulkanDeviceType : uint
{
    Other = 0,
    IntegratedGpu = 1,
    DiscreteGpu = 2,
    VirtualGpu = 3,
    Cpu = 4
}
