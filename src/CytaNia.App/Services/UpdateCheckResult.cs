/*
 * Carries an update check's status, a message and an optional version.
 */
namespace CytaNia.App.Services;

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string Message,
    string? Version = null);
