namespace CytaNia.App.Services.Licensing;

/// <summary>Outcome of a licence key activation.</summary>
public enum LicenseActivationOutcome
{
    Success,
    InvalidKey,
    MachineLimit,
    NetworkError,
    ServerError,
    InvalidResponse,
}
