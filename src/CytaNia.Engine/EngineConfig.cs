namespace CytaNia.Engine;

/// <summary>
/// Settings one engine instance is built with. <see cref="ForcedBackend"/> is "Vulkan", "Cpu" or null
/// (try Vulkan, then CPU); <see cref="MicDeviceNumber"/> -1 is the system default microphone.
/// </summary>
public sealed record EngineConfig(
    string ModelPath,
    string VadModelPath,
    string Language = "en",
    string? PromptBias = null,
    int MicDeviceNumber = -1,
    double? MaxSessionSeconds = null,
    string? ForcedBackend = null,
    bool UseGpu = true,
    int? GpuDevice = null,
    double CheckpointSeconds = 10,
    int EndpointSilenceMs = 600,
    int PreviewCadenceMs = 500);
