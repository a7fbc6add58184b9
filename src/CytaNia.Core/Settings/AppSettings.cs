using System.Text.Json.Serialization;
using CytaNia.Core.Dictionary;

namespace CytaNia.Core.Settings;

/// <summary>
/// Everything CytaNia remembers between runs. One instance is loaded at startup and shared by
/// reference; windows change it in place and then ask the app to save it.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Unix seconds the trial began; 0 until the first licence evaluation stamps it.</summary>
    public long TrialStartedAtUnix { get; set; }

    /// <summary>Latest time ever seen; only raised, so a clock set back cannot regain trial time.</summary>
    public long LastSeenUnix { get; set; }

    /// <summary>True only when no settings file of any version existed. Runtime only, never saved.</summary>
    [JsonIgnore]
    public bool IsFreshInstall { get; set; }

    public string? LastRunVersion { get; set; }
    public string? TelemetryInstallId { get; set; }
    public bool TelemetryEnabled { get; set; } = true;
    public string? MachineIdHash { get; set; }
    public string? LegacyMachineIdHash { get; set; }
    public SoundSettings Sounds { get; set; } = new();
    public ModelTier Tier { get; set; } = ModelTier.MediumEN;
    public bool OnboardingCompleted { get; set; }
    public bool WelcomeToV3Shown { get; set; }
    public TriggerBinding Trigger { get; set; } = new();
    public HistorySettings History { get; set; } = new();

    /// <summary>Key from an old install, waiting to be exchanged for a signed licence token.</summary>
    public string? LegacyActivationKey { get; set; }
    public long LegacyKeyMigrationStartedAtUnix { get; set; }

    /// <summary>-1 selects the system default microphone.</summary>
    public int MicrophoneDeviceNumber { get; set; } = -1;

    /// <summary>Whisper language code.</summary>
    public string Language { get; set; } = "en";
    public List<DictionaryEntry> Dictionary { get; set; } = new();
    public int MaxRecordingSeconds { get; set; } = 1200;

    /// <summary>"Auto", "Vulkan" or "Cpu".</summary>
    public string PreferredBackend { get; set; } = "Auto";
    public bool VoiceCommandsEnabled { get; set; } = true;
    public bool RemoveFillers { get; set; } = true;

    /// <summary>Launch at login is opt-in.</summary>
    public bool StartAtLogin { get; set; }
    public OverlaySettings Overlay { get; set; } = new();
}

public sealed class SoundSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>0..1.</summary>
    public double Volume { get; set; } = 0.5;
}

public sealed class HistorySettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Unpinned entries older than this are pruned; 0 or less keeps them forever.</summary>
    public int RetentionDays { get; set; } = 30;
}

/// <summary>
/// How the listening badge looks and where it sits.
/// </summary>
public sealed class OverlaySettings
{
    public OverlaySize Size { get; set; } = OverlaySize.Medium;
    public double CustomScale { get; set; } = 1.0;
    public bool ShowWhileListening { get; set; } = true;
    public bool ShowLivePreview { get; set; } = true;
    public bool ShowStatusText { get; set; } = true;
    public OverlayPlacement Placement { get; set; } = OverlayPlacement.BottomCenter;
    public string? CustomMonitorId { get; set; }

    /// <summary>Position within the monitor's free space, 0..1; null until the badge is placed by hand.</summary>
    public double? CustomXRatio { get; set; }
    public double? CustomYRatio { get; set; }

    /// <summary>Legacy absolute position in WPF device-independent pixels.</summary>
    public double CustomX { get; set; }
    public double CustomY { get; set; }
}

public enum OverlaySize
{
    Small,
    Medium,
    Large,
    Custom
}

public enum OverlayPlacement
{
    BottomCenter,
    BottomLeft,
    BottomRight,
    TopCenter,
    TopLeft,
    TopRight,
    Custom
}

/// <summary>
/// Downloadable Whisper model sizes; see Models.ModelCatalog for their files.
/// </summary>
public enum ModelTier
{
    SmallEN,
    MediumEN,
    LargeV3Turbo
}

public enum TriggerActivationMode
{
    /// <summary>A tap latches listening on; a hold of 350 ms or more is push-to-talk.</summary>
    Adaptive,
    Toggle,
    Hold
}

public enum TriggerKind
{
    Keyboard,
    Mouse
}

/// <summary>
/// The key or mouse-button code that starts dictation, plus an optional second code.
/// Equal when every member matches.
/// </summary>
public sealed record TriggerBinding
{
    public TriggerKind Kind { get; set; } = TriggerKind.Keyboard;
    public string Code { get; set; } = "CapsLock";
    public string? AlternateCode { get; set; }
    public TriggerActivationMode ActivationMode { get; set; } = TriggerActivationMode.Adaptive;
    public bool ConsentGiven { get; set; }
}
