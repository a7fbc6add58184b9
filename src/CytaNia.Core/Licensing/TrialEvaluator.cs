/*
 * Decides whether the trial is active and how many days remain, changing the passed settings in
 * place: it sets the trial start on the first evaluation and raises LastSeenUnix to the effective
 * time.
 */
using CytaNia.Core.Settings;

namespace CytaNia.Core.Licensing;

/// <summary>
/// Evaluation result for the seven-day trial.
/// </summary>
public readonly record struct TrialEvaluation(
    TrialStatusKind Kind,
    int DaysLeft,
    long EffectiveNowUnix);

/// <summary>
/// Evaluates trial access with UTC Unix seconds and a monotonic-trust floor.
/// </summary>
public sealed class TrialEvaluator
{
    public const int DefaultTrialDays = 7;

    private const long SecondsPerDay = 24 * 60 * 60;

    public TrialEvaluation Evaluate(AppSettings settings, long nowUnix, int trialDays = DefaultTrialDays)
    {
        // Never lets time move backwards: a clock set earlier than LastSeenUnix is treated as
        // LastSeenUnix.
        var effectiveNowUnix = Math.Max(nowUnix, settings.LastSeenUnix);

        // A zero or negative start means the trial has not begun.
        if (settings.TrialStartedAtUnix <= 0)
        {
            settings.TrialStartedAtUnix = effectiveNowUnix;
        }

        settings.LastSeenUnix = effectiveNowUnix;

        var elapsed = Math.Max(0, effectiveNowUnix - settings.TrialStartedAtUnix);
        // Throws OverflowException if trialDays is large enough to overflow.
        var trialDurationSeconds = checked((long)trialDays * SecondsPerDay);
        var remainingSeconds = trialDurationSeconds - elapsed;

        if (remainingSeconds <= 0)
        {
            return new TrialEvaluation(TrialStatusKind.Expired, DaysLeft: 0, effectiveNowUnix);
        }

        // Partial days round up: 86401 seconds left gives 2.
        var daysLeft = (int)Math.Ceiling(remainingSeconds / (double)SecondsPerDay);
        return new TrialEvaluation(TrialStatusKind.Active, daysLeft, effectiveNowUnix);
    }
}
