/*
 * Fixes how telemetry bodies are serialized and builds the anonymous objects sent as hello and
 * event batches. Every payload goes through Options, so a member named InstallId or installId is
 * written as install_id and null members are dropped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CytaNia.App.Services.Telemetry;

/// <summary>One JSON shape for spooled events and transport bodies: snake_case names, nulls left out.</summary>
public static class TelemetryJson
{
    /// <summary>
    /// Starts from the Web defaults and switches naming to lower snake case; with WhenWritingNull,
    /// a DictationTelemetryPayload whose Buffered is null has no buffered key at all.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Timing and outcome of one dictation. No dictated text.</summary>
public sealed record DictationTelemetryPayload(double AudioSeconds, int DecodeMs, string Model, bool Ok, bool? Buffered);

public sealed record TelemetryBeatPayload(string InstallId, string SessionId, string Version, string LicenseState);

public sealed record TelemetryByePayload(string InstallId, string SessionId);

/// <summary>Request bodies for hello and events. Never dictated text or dictionary words.</summary>
public static class TelemetryPayloads
{
    /// <summary>
    /// Settings are reduced to enum names, flags and counts; the dictionary contributes only its
    /// entry count, so no words are included.
    /// </summary>
    public static object Hello(
        string installId,
        string sessionId,
        string version,
        string licenseState,
        CytaNia.Platform.Diagnostics.DeviceProfileSnapshot? device,
        CytaNia.Core.Settings.AppSettings settings) => new
    {
        installId,
        sessionId,
        version,
        licenseState,
        Os = Environment.OSVersion.VersionString,
        device,
        Settings = new
        {
            Tier = settings.Tier.ToString(),
            TriggerKind = settings.Trigger.Kind.ToString(),
            ActivationMode = settings.Trigger.ActivationMode.ToString(),
            settings.Language,
            SoundsEnabled = settings.Sounds.Enabled,
            HistoryEnabled = settings.History.Enabled,
            settings.VoiceCommandsEnabled,
            settings.RemoveFillers,
            DictionaryEntries = settings.Dictionary.Count,
            OverlaySize = settings.Overlay.Size.ToString(),
            settings.StartAtLogin,
        },
    };

    /// <summary>
    /// Events are sent as one batch tagged with the install and session IDs.
    /// </summary>
    public static object Events(string installId, string sessionId, IReadOnlyList<TelemetryEvent> events) =>
        new { installId, sessionId, events };
}
