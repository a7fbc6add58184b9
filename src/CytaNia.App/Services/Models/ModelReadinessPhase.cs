namespace CytaNia.App.Services.Models;

/// <summary>Where the model readiness check stands.</summary>
public enum ModelReadinessPhase
{
    NotStarted,
    Checking,
    Downloading,
    Verifying,
    Ready,
    Unavailable,
    Failed,
    Cancelled,
}
