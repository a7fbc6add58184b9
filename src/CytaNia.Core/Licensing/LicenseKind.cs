namespace CytaNia.Core.Licensing;

public enum LicenseKind
{
    Trial,
    TrialExpired,
    Licensed,
    Expired = TrialExpired
}

public enum TrialStatusKind
{
    Active,
    Expired
}

public enum LicenseVerificationStatus
{
    Valid,
    Missing,

    /// <summary>Malformed file or a signature that does not verify.</summary>
    Invalid,

    /// <summary>A genuine token bound to another computer.</summary>
    MachineMismatch
}

/// <summary>
/// A signed licence as kept in license.json. The fields are read from <see cref="Payload"/>, the
/// exact text <see cref="Signature"/> (base64 Ed25519) signs.
/// </summary>
public sealed record LicenseToken(
    string LicenseId,
    string MachineIdHash,
    string MaskedKey,
    long IssuedAtUnix,
    string Payload,
    string Signature);
