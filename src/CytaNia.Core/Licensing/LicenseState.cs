/*
 * Derives a license state from a stored trial start time by wrapping it in settings and asking the
 * trial evaluator, using the current UTC time unless a time is passed in.
 */
using CytaNia.Core.Settings;

namespace CytaNia.Core.Licensing;

public sealed record LicenseState(LicenseKind Kind, int TrialDaysLeft, string? MaskedKey, bool CanDictate = true, string Message = "")
{
    public static LicenseState Evaluate(long trialStartedAtUnix, string? rawLegacyKey, int trialDays, DateTimeOffset? now = null)
    {
        var settings = new AppSettings { TrialStartedAtUnix = trialStartedAtUnix };
        var evaluator = new TrialEvaluator();
        var evaluation = evaluator.Evaluate(settings, (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds(), trialDays);

        // Every non-Active status becomes TrialExpired with dictation turned off.
        return evaluation.Kind == TrialStatusKind.Active
            ? new LicenseState(LicenseKind.Trial, evaluation.DaysLeft, null)
            : new LicenseState(LicenseKind.TrialExpired, 0, null, false);
    }
}
