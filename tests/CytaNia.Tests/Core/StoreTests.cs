/*
 * Tests the file-backed stores, each on a throwaway folder: SettingsStore loading, saving and
 * migrating from older files; HistoryStore's one-file-per-entry listing, search, pinning, pruning
 * and clearing; and the licensing trial clock, entitlement decision and token file.
 */
using CytaNia.Core.History;
using CytaNia.Core.Licensing;
using CytaNia.Core.Settings;

namespace CytaNia.Tests.Core;

/// <summary>A fresh folder per test, removed afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder, and xUnit builds a new class instance
    /// for each test, so every test gets its own folder.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("cytania-core-").FullName;

    protected string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// The delete is recursive, so whatever a test leaves behind, corrupt-file copies included,
    /// goes with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

public class SettingsStoreTests : TempFolderTest
{
    /// <summary>
    /// Paths are given as the v4 file, then v3, then the legacy settings.json, and a new store on
    /// each call shows that state lives only in the files.
    /// </summary>
    private SettingsStore Store() => new(PathOf("settings.v4.json"), PathOf("settings.v3.json"), PathOf("settings.json"));

    [Fact]
    public void FreshInstallGetsDefaultsAndSaveRoundTripsWithoutTheRuntimeFlag()
    {
        var settings = Store().Load();
        // With none of the three files present, Load returns defaults marked as a fresh install.
        Assert.True(settings.IsFreshInstall);
        Assert.Equal((ModelTier.MediumEN, "CapsLock", -1, true), (settings.Tier, settings.Trigger.Code, settings.MicrophoneDeviceNumber, settings.TelemetryEnabled));

        settings.Tier = ModelTier.LargeV3Turbo;
        settings.Overlay.Placement = OverlayPlacement.Custom;
        settings.Overlay.CustomXRatio = 0.25;
        settings.Trigger = new TriggerBinding { Code = "XButton2", ActivationMode = TriggerActivationMode.Hold };
        Store().Save(settings);

        // The tier is written by name, and IsFreshInstall is not written, so a reload reports
        // false.
        var json = File.ReadAllText(PathOf("settings.v4.json"));
        Assert.Contains("\"LargeV3Turbo\"", json);
        Assert.DoesNotContain("IsFreshInstall", json);
        var loaded = Store().Load();
        Assert.False(loaded.IsFreshInstall);
        Assert.Equal((ModelTier.LargeV3Turbo, OverlayPlacement.Custom, 0.25), (loaded.Tier, loaded.Overlay.Placement, loaded.Overlay.CustomXRatio));
        Assert.Equal(settings.Trigger, loaded.Trigger);
        // Saving leaves only the v4 file, with no temp or backup file beside it.
        Assert.Equal(new[] { "settings.v4.json" }, Directory.GetFiles(Dir).Select(Path.GetFileName));
    }

    [Fact]
    public void MigratesV3ThenLegacyKeepingTrialAndOnboarding()
    {
        // Only the legacy file exists: licenseKey lands in LegacyActivationKey and the trial start
        // and onboarding carry over, but WelcomeToV3Shown reads false despite the file saying
        // true.
        File.WriteAllText(PathOf("settings.json"), """{"licenseKey":"OLD-KEY","TrialStartedAtUnix":5,"WelcomeToV3Shown":true,"OnboardingCompleted":true}""");
        var legacy = Store().Load();
        Assert.Equal(("OLD-KEY", 5L, false, true, false), (legacy.LegacyActivationKey, legacy.TrialStartedAtUnix, legacy.WelcomeToV3Shown, legacy.OnboardingCompleted, legacy.IsFreshInstall));

        // Once a v3 file exists it wins over settings.json. The unknown retired key is ignored, a
        // null sounds section gets defaults, and the legacy file stays where it is.
        File.WriteAllText(PathOf("settings.v3.json"), """{"onboardingCompleted":true,"welcomeToV3Shown":true,"trialStartedAtUnix":123,"trigger":{"code":"F13"},"sounds":null,"tier":"SmallEN","retired":1}""");
        var v3 = Store().Load();
        Assert.Equal((true, true, 123L, "F13", ModelTier.SmallEN), (v3.OnboardingCompleted, v3.WelcomeToV3Shown, v3.TrialStartedAtUnix, v3.Trigger.Code, v3.Tier));
        Assert.Equal(0.5, v3.Sounds.Volume);
        Assert.True(File.Exists(PathOf("settings.json")));
    }

    [Fact]
    public void CorruptFileIsSetAsideAndTheNextSourceIsUsed()
    {
        // The corrupt v4 file is renamed with a .corrupt- suffix and v3 is read instead, and its
        // PascalCase name still matches, so property names are not case-sensitive.
        File.WriteAllText(PathOf("settings.v4.json"), "{ not json");
        File.WriteAllText(PathOf("settings.v3.json"), """{"OnboardingCompleted":true}""");
        var settings = Store().Load();
        Assert.True(settings.OnboardingCompleted);
        Assert.False(File.Exists(PathOf("settings.v4.json")));
        Assert.Single(Directory.GetFiles(Dir, "settings.v4.json.corrupt-*"));

        // A JSON array cannot be read as settings, so defaults load, but not as a fresh install,
        // because settings files were present.
        File.WriteAllText(PathOf("settings.v3.json"), "[]");
        var defaults = Store().Load();
        Assert.False(defaults.IsFreshInstall);
        Assert.False(defaults.OnboardingCompleted);
    }
}

public class HistoryStoreTests : TempFolderTest
{
    [Fact]
    public void AppendsAndListsNewestFirstWithSearchOverTextAndApp()
    {
        var store = new HistoryStore(Dir);
        // now is taken once, so the timestamp two minutes back can be compared exactly after
        // reading it again.
        var now = DateTimeOffset.Now;
        store.Append("Notepad", "first note", 1000, now.AddMinutes(-3));
        store.Append("Windows Terminal", "Exact spacing — and Unicode café 中文", 2400, now.AddMinutes(-2));
        // Without a timestamp the entry is stamped at append time, which makes it the newest.
        var last = store.Append("Mail", "Send the report", 500);

        var recent = store.Recent(2);
        Assert.Equal(["Send the report", "Exact spacing — and Unicode café 中文"], recent.Select(e => e.Text));
        // WordCount counts "Send the report" as 3, new entries start unpinned, and ids are 32
        // characters long.
        Assert.Equal((3, false, 500L, 32), (recent[0].WordCount, recent[0].Pinned, recent[0].DurationMs, last.Id.Length));
        Assert.Equal(now.AddMinutes(-2), recent[1].Timestamp);

        // Search terms must all match, ignoring case, and each may match either the text or the
        // app name, so "café terminal" finds an entry but "report notepad" finds none.
        Assert.Equal("first note", Assert.Single(store.Recent(limit: 10, search: "NOTEPAD first")).Text);
        Assert.Single(store.Recent(limit: 10, search: "café terminal"));
        Assert.Empty(store.Recent(limit: 10, search: "report notepad"));
    }

    [Fact]
    public void PinUnpinDeleteAndPruneKeepPinnedEntries()
    {
        var store = new HistoryStore(Dir);
        // The entries are 40 and 41 days old, and the older one gets pinned, so pruning can be
        // told apart by pinning alone.
        var old = store.Append("App", "old", 1, DateTimeOffset.Now.AddDays(-40));
        var oldPinned = store.Append("App", "old pinned", 1, DateTimeOffset.Now.AddDays(-41));
        var fresh = store.Append("App", "fresh", 1);

        store.Pin(oldPinned.Id);
        // Pinning an unknown id does nothing and does not throw.
        store.Pin("unknown");
        Assert.True(store.Recent(10).Single(e => e.Id == oldPinned.Id).Pinned);
        // Prune(0) removes nothing, while Prune(30) removes only the unpinned 40-day entry,
        // because the pinned 41-day entry is kept.
        Assert.Equal(0, store.Prune(0));
        Assert.Equal(1, store.Prune(30));
        Assert.Equal(["fresh", "old pinned"], store.Recent(10).Select(e => e.Text));

        // Each entry is a file named after its id, so holding it open without sharing makes Unpin
        // throw, and the same call succeeds once the handle is closed.
        using (File.Open(PathOf(oldPinned.Id + ".json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => store.Unpin(oldPinned.Id));
        store.Unpin(oldPinned.Id);
        Assert.False(store.Recent(10).Single(e => e.Id == oldPinned.Id).Pinned);
        store.Delete(fresh.Id);
        store.Delete(old.Id);
        Assert.Equal(["old pinned"], store.Recent(10).Select(e => e.Text));
    }

    [Fact]
    public void ClearDeletesEveryFileAndReportsCompletion()
    {
        var store = new HistoryStore(Dir);
        store.Append("App", "one", 1);
        File.WriteAllText(PathOf("stray.txt"), "x");
        var result = store.Clear();
        // Clear counts every file in the folder, the stray text file included, giving 2 deleted
        // and 0 left.
        Assert.Equal((2, 0, true), (result.DeletedFileCount, result.RemainingFileCount, result.Completed));
        Assert.Empty(store.Recent(10));
        // Clearing a folder that does not exist still reports that it completed.
        Assert.True(new HistoryStore(PathOf("missing")).Clear().Completed);
        // A file where the folder should be makes Append throw an IOException.
        File.WriteAllText(PathOf("not-a-folder"), "");
        Assert.ThrowsAny<IOException>(() => new HistoryStore(PathOf("not-a-folder")).Append("App", "lost", 1));
    }
}

public class LicensingTests : TempFolderTest
{
    private const string ProductKey = "HPsdubS5phJjnNH9CuHQR3/h6KyDaZ4nn+7h/n3mWGk=";
    /// <summary>
    /// Seconds in a day, 86,400, because the trial works in Unix seconds.
    /// </summary>
    private const long Day = 24 * 60 * 60;

    [Fact]
    public void TrialCountsDaysUpAndClockSetBackGainsNothing()
    {
        var settings = new AppSettings();
        var trial = new TrialEvaluator();
        // The first evaluation stamps the trial start on the settings and reports all 7 days left.
        Assert.Equal((TrialStatusKind.Active, 7), Take(trial.Evaluate(settings, 1_000_000)));
        Assert.Equal(1_000_000, settings.TrialStartedAtUnix);
        // At 6 days and 1 second one day is left. Going back to day 1 still shows 1, because the
        // stored last-seen time only moves forward and counts as now.
        Assert.Equal((TrialStatusKind.Active, 1), Take(trial.Evaluate(settings, 1_000_000 + 6 * Day + 1)));
        Assert.Equal((TrialStatusKind.Active, 1), Take(trial.Evaluate(settings, 1_000_000 + Day)));
        Assert.Equal(1_000_000 + 6 * Day + 1, settings.LastSeenUnix);
        // At exactly 7 days the trial has expired with 0 days left.
        Assert.Equal((TrialStatusKind.Expired, 0), Take(trial.Evaluate(settings, 1_000_000 + 7 * Day)));

        static (TrialStatusKind, int) Take(TrialEvaluation e) => (e.Kind, e.DaysLeft);
    }

    [Fact]
    public void EntitlementUsesTheRealSettingsAndAnExpiredTrialCannotDictate()
    {
        var entitlements = new EntitlementService();
        var fresh = new AppSettings();
        // With no licence file the trial decides, and Evaluate starts it on the settings passed
        // in, which shows in TrialStartedAtUnix.
        var state = entitlements.Evaluate(fresh, LicenseVerificationResult.Missing());
        Assert.Equal((LicenseKind.Trial, 7, true), (state.Kind, state.TrialDaysLeft, state.CanDictate));
        Assert.NotEqual(0, fresh.TrialStartedAtUnix);

        // Eight days into the trial, with a licence refused for machine mismatch and a leftover
        // legacy key, the expired trial still decides and dictation is off.
        var expired = new AppSettings
        {
            TrialStartedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 8 * Day,
            LegacyActivationKey = "PENDING-KEY",
        };
        var invalid = new LicenseVerificationResult(LicenseVerificationStatus.MachineMismatch, null, "");
        state = entitlements.Evaluate(expired, invalid);
        Assert.Equal((LicenseKind.Expired, false), (state.Kind, state.CanDictate));
        Assert.Contains("free trial has ended", state.Message);
    }

    [Fact]
    public void TokenStoreRefusesMissingDamagedAndUnsignedFiles()
    {
        var path = PathOf("license.json");
        var store = new LicenseTokenStore(path, new LicenseVerifier(ProductKey), () => "abc");
        // A missing file gives Missing, and a file that cannot be parsed gives Invalid.
        Assert.Equal(LicenseVerificationStatus.Missing, store.LoadVerified().Status);

        File.WriteAllText(path, "{ damaged");
        Assert.Equal(LicenseVerificationStatus.Invalid, store.LoadVerified().Status);

        // The file has the expected payload and signature fields, yet it is still refused because
        // its signature is not one the verifier accepts.
        var forged = $$"""{"payload":"{\"licenseId\":\"L1\",\"machineIdHash\":\"abc\",\"maskedKey\":\"****\"}","signature":"{{Convert.ToBase64String(new byte[64])}}"}""";
        File.WriteAllText(path, forged);
        Assert.False(store.LoadVerified().IsValid);
        Assert.Equal(LicenseVerificationStatus.Invalid, store.LoadVerified().Status);

        File.Delete(path);
        // TryStore checks the token before writing anything, so a refused token leaves no file
        // behind.
        Assert.Equal(LicenseVerificationStatus.Invalid, store.TryStore(forged).Status);
        Assert.False(File.Exists(path));
    }
}
