using CytaNia.Core.Settings;

namespace CytaNia.Core.Licensing;

/// <summary>
/// Decides what the user may do now: a valid licence wins; otherwise the seven-day trial, judged
/// on the real settings so the trial start and the clock-rollback floor persist when they are saved.
/// </summary>
public sealed class EntitlementService
{
    private const string TrialEndedMessage = "Your free trial has ended. Open CytaNia to activate a license and keep dictating.";

    public LicenseState Evaluate(AppSettings settings, LicenseVerificationResult verification)
    {
        if (verification.IsValid && verification.Token is { } token)
            return new LicenseState(LicenseKind.Licensed, 0, token.MaskedKey);

        var trial = new TrialEvaluator().Evaluate(settings, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), TrialEvaluator.DefaultTrialDays);
        return trial.Kind == TrialStatusKind.Active
            ? new LicenseState(LicenseKind.Trial, trial.DaysLeft, null)
            : new LicenseState(LicenseKind.TrialExpired, 0, null, CanDictate: false, Message: TrialEndedMessage);
    }
}
