/*
 * Builds telemetry records whose type must come from a fixed set, turning any payload object into
 * a JSON element and the time into Unix seconds; the dictation helper clamps its inputs and goes
 * through the same checked factory.
 */
using System.Text.Json;

namespace CytaNia.App.Services.Telemetry;

public sealed record TelemetryEvent(
    string Type,
    long At,
    JsonElement? Payload)
{
    /// <summary>
    /// Ordinal comparison, so a type must match in exact case; anything else is rejected before any
    /// serialization.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.Ordinal)
    {
        "first_run",
        "onboarding_completed",
        "model_downloaded",
        "model_benchmark",
        "dictation",
        "voice_command",
        "settings_changed",
        "app_updated",
        "license_activated",
        "trial_started",
        "trial_expired",
        "crash",
        "telemetry_optout",
    };

    public static TelemetryEvent Create(
        string type,
        object? payload = null,
        DateTimeOffset? at = null)
    {
        if (!AllowedTypes.Contains(type))
        {
            throw new ArgumentOutOfRangeException(
                nameof(type),
                type,
                "The backend does not accept this telemetry event type.");
        }

        // A null payload stays null instead of becoming a JSON null element.
        JsonElement? element = payload is null
            ? null
            : JsonSerializer.SerializeToElement(payload, TelemetryJson.Options);

        return new TelemetryEvent(
            type,
            (at ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds(),
            element);
    }

    public static TelemetryEvent Dictation(
        double audioSeconds,
        int decodeMilliseconds,
        string model,
        bool ok,
        bool? buffered = null)
    {
        // Negative audio length or decode time becomes 0, and audio is rounded to two decimals, so
        // 3.14159 gives 3.14.
        return Create(
            "dictation",
            new DictationTelemetryPayload(
                Math.Round(Math.Max(0d, audioSeconds), 2),
                Math.Max(0, decodeMilliseconds),
                model,
                ok,
                buffered));
    }
}
