namespace CytaNia.App;

internal static class LaunchIsolation
{
    private const string AcceptanceSwitch = "--ui-acceptance";
    private const string FixturesSwitch = "--ui-fixtures";
    private const string TestRootSwitch = "--test-data-root";

    /// <summary>
    /// A deliberate test root always wins. Acceptance mode never uses the
    /// personal root, so ordinary production config stays untouched.
    /// </summary>
    internal static string? ResolveDataRoot(
        string[] args,
        Func<string>? isolatedRootFactory = null)
    {
        ArgumentNullException.ThrowIfNull(args);

        var acceptanceMode = HasSwitch(args, AcceptanceSwitch);
        // Fixtures without acceptance mode would load test data into the personal root, so the
        // combination is rejected before any root is chosen.
        if (HasSwitch(args, FixturesSwitch) && !acceptanceMode)
        {
            throw new ArgumentException(
                "--ui-fixtures is test data and requires --ui-acceptance.",
                nameof(args));
        }

        // Find by exact switch, never by argument index. Velopack's hosted
        // normal-mode launch passes a directory path as args[0], so a substring
        // or positional test would misread it as a developer test inside the
        // real installed root.
        var switchIndex = Array.FindIndex(
            args,
            argument => argument.Equals(
                TestRootSwitch,
                StringComparison.OrdinalIgnoreCase));
        if (switchIndex >= 0)
        {
            // The value after the switch must exist, be non-blank and not be another switch, so
            // "--test-data-root --ui-acceptance" fails here instead of becoming a directory named
            // after a switch.
            if (switchIndex + 1 >= args.Length ||
                string.IsNullOrWhiteSpace(args[switchIndex + 1]) ||
                args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"{TestRootSwitch} requires a directory path.",
                    nameof(args));
            }

            return Path.GetFullPath(args[switchIndex + 1]);
        }

        // Null means no redirection: the caller keeps the normal personal data root.
        if (!acceptanceMode) return null;

        // Process id plus a fresh GUID gives each acceptance launch its own temp root, so parallel
        // or repeated runs never share state.
        isolatedRootFactory ??= () => Path.Combine(
            Path.GetTempPath(),
            "CytaNia.UIAcceptance",
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        var isolatedRoot = isolatedRootFactory();
        // A blank path would make GetFullPath throw or resolve to the working directory; failing
        // early names the real cause.
        if (string.IsNullOrWhiteSpace(isolatedRoot))
        {
            throw new InvalidOperationException(
                "The UI acceptance data root factory returned no path.");
        }

        return Path.GetFullPath(isolatedRoot);
    }

    private static bool HasSwitch(string[] args, string name) =>
        args.Any(argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));
}
