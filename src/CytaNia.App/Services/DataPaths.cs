/*
 * Builds every on-disk location from one Root under the user's local application data folder. The
 * derived paths are recomputed on each read rather than cached, so changing Root through
 * ConfigureTestRoot moves all of them together. EnsureCreated creates only the directories; files
 * such as the settings, license and journal are not created here.
 */
namespace CytaNia.App.Services;

/// <summary>
/// Everything CytaNia owns lives under LocalAppData.
/// </summary>
public static class DataPaths
{
    public static string Root { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CytaNiaData");

    public static string Models => Path.Combine(Root, "models");
    public static string History => Path.Combine(Root, "history");
    public static string Logs => Path.Combine(Root, "logs");
    public static string LicenseFile => Path.Combine(Root, "license.json");
    public static string TelemetrySpoolFile => Path.Combine(Root, "telemetry.jsonl");
    public static string PendingDeliveryFile => Path.Combine(Root, "pending-delivery.json");
    public static string SettingsFile => Path.Combine(Root, "settings.v4.json");
    public static string V3SettingsFile => Path.Combine(Root, "settings.v3.json");
    public static string LegacySettingsFile => Path.Combine(Root, "settings.json");

    public static string VadModelFile => Path.Combine(Models, "ggml-silero-v6.2.0.bin");

    /// <summary>Tests must never read or write the real user's CytaNia data store.</summary>
    public static void ConfigureTestRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A test data root is required.", nameof(path));
        // GetFullPath resolves a relative test path against the current directory once, so later
        // working-directory changes do not move the root.
        Root = Path.GetFullPath(path);
    }

    public static void EnsureCreated()
    {
        // CreateDirectory does nothing for a directory that already exists, so repeated calls need
        // no existence check.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Models);
        Directory.CreateDirectory(History);
        Directory.CreateDirectory(Logs);
    }
}
