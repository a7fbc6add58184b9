namespace CytaNia.Engine.Audio;

/// <summary>A capture device; <see cref="Number"/> -1 is the system default.</summary>
public sealed record MicDevice(int Number, string Name);
