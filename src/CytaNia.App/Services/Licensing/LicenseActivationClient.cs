/*
 * Sends a licence key with this PC's machine hash to the licence service and turns the reply into
 * a LicenseActivationResult. A failure status is mapped to an outcome by Refused. A successful
 * body goes to LicenseTokenStore.TryStore, and only a token it accepts counts as activation.
 * Network errors, cancellation and unexpected exceptions become outcomes too.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using CytaNia.Core.Licensing;

namespace CytaNia.App.Services.Licensing;

/// <summary>
/// Exchanges a licence key for a signed licence token bound to this PC. A returned token is kept only
/// when the store's verifier accepts it. Never throws: every failure is an outcome with a message.
/// </summary>
public sealed class LicenseActivationClient
{
    public const string DefaultEndpoint = "https://dictation.example/api/license/activate";
    /// <summary>Points activation at another licence service, such as a local one in test runs.</summary>
    public const string EndpointVariable = "CYTANIA_LICENSE_URL";

    private readonly HttpClient _http;
    private readonly LicenseTokenStore _store;
    private readonly Func<string?> _machineIdHash;
    private readonly string _endpoint;

    public LicenseActivationClient(HttpClient http, LicenseTokenStore store, Func<string?> machineIdHash, string? endpoint = null)
    {
        _http = http;
        _store = store;
        _machineIdHash = machineIdHash;
        // An explicit endpoint wins; otherwise a non-empty CYTANIA_LICENSE_URL is used, and only
        // then the built-in address.
        _endpoint = endpoint ?? ServiceEndpoint.Resolve(EndpointVariable, DefaultEndpoint);
    }

    public async Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only keys are rejected before any request is made.
        if (string.IsNullOrWhiteSpace(key))
            return new(LicenseActivationOutcome.InvalidKey, "Enter your license key.");
        try
        {
            // The key is sent trimmed; the machine hash is read at each call and may be null.
            using var response = await _http.PostAsJsonAsync(
                _endpoint,
                new { key = key.Trim(), machine_id_hash = _machineIdHash() },
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Refused(response.StatusCode);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Only a token that passes the store's check yields Success; anything else is
            // InvalidResponse.
            var stored = _store.TryStore(body);
            return stored.IsValid
                ? new(LicenseActivationOutcome.Success, "CytaNia is activated.", stored.Token)
                : new(LicenseActivationOutcome.InvalidResponse, "The license service sent a license that could not be verified. Try again later.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // OperationCanceledException covers both the caller's token and HttpClient's own
            // timeout, so either one reads as unreachable.
            return new(LicenseActivationOutcome.NetworkError, "The license service could not be reached. Check your connection and try again.");
        }
        catch (Exception ex)
        {
            // Only the exception is logged, not the key.
            FileLog.Error("license activation failed", ex);
            return new(LicenseActivationOutcome.InvalidResponse, "The license service sent an unexpected reply. Try again later.");
        }
    }

    /// <summary>
    /// 403 and 409 are matched before the 4xx range, so 403 gives MachineLimit while 404 gives
    /// InvalidKey; 500, 503 and any other non-4xx failure, such as a 3xx, give ServerError.
    /// </summary>
    private static LicenseActivationResult Refused(HttpStatusCode status) => (int)status switch
    {
        403 or 409 => new(LicenseActivationOutcome.MachineLimit, "This license key is already active on the maximum number of PCs."),
        >= 400 and < 500 => new(LicenseActivationOutcome.InvalidKey, "That license key was not recognised. Check it and try again."),
        _ => new(LicenseActivationOutcome.ServerError, "The license service is unavailable right now. Try again later."),
    };
}
