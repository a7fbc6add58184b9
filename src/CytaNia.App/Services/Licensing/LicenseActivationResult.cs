/*
 * Carries an activation outcome, a message and an optional token; Success compares the outcome.
 */
using CytaNia.Core.Licensing;

namespace CytaNia.App.Services.Licensing
{
    public sealed record LicenseActivationResult(
        LicenseActivationOutcome Outcome,
        string Message,
        LicenseToken? Token = null)
    {
        public bool Success => Outcome == LicenseActivationOutcome.Success;
    }
}
