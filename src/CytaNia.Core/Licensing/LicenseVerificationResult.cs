/*
 * Holds a license check's status, optional token and user message; Missing() builds the
 * not-activated case with no token.
 */
namespace CytaNia.Core.Licensing;

public sealed record LicenseVerificationResult(
    LicenseVerificationStatus Status,
    LicenseToken? Token,
    string Message)
{
    public bool IsValid => Status == LicenseVerificationStatus.Valid;

    public static LicenseVerificationResult Missing()
        => new(LicenseVerificationStatus.Missing, null, "CytaNia is not activated on this computer.");
}
