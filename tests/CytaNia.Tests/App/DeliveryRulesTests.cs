using CytaNia.App;
using CytaNia.App.Services;
using CytaNia.Platform.Text;

namespace CytaNia.Tests.App;

/// <summary>
/// Shares the collection with other tests that redirect the static data root, so these never run
/// alongside them.
/// </summary>
[Collection(AppDataRootCollection.Name)]
public sealed class DeliveryRulesTests
{
    /// <summary>
    /// A Standard target gets Ctrl+V even for a terminal process. Among terminals, the result
    /// depends on both the process and the window class. A terminal that is not recognised falls
    /// back to Shift+Insert.
    /// </summary>
    [Theory]
    [InlineData(TargetClass.Standard, "mintty", "", PasteGesture.CtrlV)]
    [InlineData(TargetClass.Terminal, "mintty", "ConsoleWindowClass", PasteGesture.ShiftInsert)]
    [InlineData(TargetClass.Terminal, "alacritty", "", PasteGesture.CtrlShiftV)]
    [InlineData(TargetClass.Terminal, "bash", "ConsoleWindowClass", PasteGesture.CtrlV)]
    [InlineData(TargetClass.Terminal, "WindowsTerminal", "", PasteGesture.CtrlV)]
    [InlineData(TargetClass.Terminal, "someterm", "SomeTermWindow", PasteGesture.ShiftInsert)]
    public void PasteGesture_FollowsTheTerminal(TargetClass targetClass, string process, string windowClass, PasteGesture expected)
    {
        var target = new FocusTarget(1, process, windowClass, "", targetClass);
        Assert.Equal(expected, PasteGestureResolver.Resolve(target));
    }

    [Fact]
    public void RecoveryJournal_KeepsEntriesOldestFirst_BoundedAndSurvivingCorruption()
    {
        var root = AppDataRootCollection.NewRoot();
        var path = Path.Combine(root, "pending-delivery.json");
        var journal = new PendingDeliveryJournal(path);

        // The app name carries a control character, and the entry is later replaced under the same
        // id.
        Assert.True(journal.TryUpsert("a", "notepad\u0007", "first text"));
        Assert.True(journal.TryUpsert("b", "", "second text", pasteWasDispatched: true));
        // Upserting an existing id replaces its fields but keeps its place, so the order stays by
        // first insertion.
        Assert.True(journal.TryUpsert("a", "Notepad", "first text, corrected"));
        var items = new PendingDeliveryJournal(path).ReadAll();
        Assert.Equal(["a", "b"], items.Select(item => item.Id));
        Assert.Equal(("Notepad", "first text, corrected"), (items[0].AppName, items[0].Text));
        // An empty app name is stored as "Unknown app", and the dispatched flag is kept.
        Assert.Equal(("Unknown app", true), (items[1].AppName, items[1].PasteWasDispatched));
        // Empty text is refused.
        Assert.False(journal.TryUpsert("c", "app", ""));

        // Two entries plus these 23 make 25, which is the limit. A new id beyond it is refused,
        // but replacing an existing id still succeeds.
        for (var i = 0; i < 23; i++) Assert.True(journal.TryUpsert("n" + i, "app", "text"));
        Assert.False(journal.TryUpsert("one-too-many", "app", "text"));
        Assert.True(journal.TryUpsert("b", "app", "replaced at the limit"));
        Assert.True(journal.TryRemove("a"));
        Assert.Equal(24, journal.ReadAll().Count);

        // An unparsable journal reads as empty and is renamed to a ".corrupt-*" file, so the next
        // write starts fresh.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(journal.ReadAll());
        Assert.Single(Directory.GetFiles(root, "pending-delivery.json.corrupt-*"));
        Assert.True(journal.TryUpsert("d", "app", "after corruption"));
        Assert.Single(journal.ReadAll());

        // A journal that cannot be read just now is neither moved aside nor overwritten.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(journal.TryUpsert("e", "app", "while locked"));
        // Once the lock is gone, the earlier entry "d" is still there.
        Assert.True(journal.TryUpsert("e", "app", "after the lock"));
        Assert.Equal(["d", "e"], journal.ReadAll().Select(item => item.Id));
    }

    /// <summary>
    /// "--tray" alone gives no override, and the flag name is matched regardless of case.
    /// "--ui-acceptance" without a root takes it from the provider. "--ui-fixtures" alone, a flag
    /// in place of the root value, or a blank provided root are all errors.
    /// </summary>
    [Fact]
    public void LaunchIsolation_PicksTheDataRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "cytania-root");
        Assert.Null(LaunchIsolation.ResolveDataRoot(["--tray"]));
        Assert.Equal(Path.GetFullPath(root), LaunchIsolation.ResolveDataRoot(["--TEST-DATA-ROOT", root, "--ui-acceptance"]));
        Assert.Equal(Path.GetFullPath(root), LaunchIsolation.ResolveDataRoot(["--ui-acceptance", "--ui-fixtures"], () => root));
        Assert.Throws<ArgumentException>(() => LaunchIsolation.ResolveDataRoot(["--ui-fixtures"]));
        Assert.Throws<ArgumentException>(() => LaunchIsolation.ResolveDataRoot(["--test-data-root", "--ui-acceptance"]));
        Assert.Throws<InvalidOperationException>(() => LaunchIsolation.ResolveDataRoot(["--ui-acceptance"], () => " "));
    }
}
