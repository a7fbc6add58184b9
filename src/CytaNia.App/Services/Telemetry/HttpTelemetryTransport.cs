using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CytaNia.App.Services.Telemetry;

public interface ITelemetryTransport
{
    /// <summary>True when the service accepted the payload.</summary>
    Task<bool> PostAsync(string route, object payload, CancellationToken cancellationToken);
}

/// <summary>POSTs each payload as JSON to the base URL plus the route; any 2xx counts as accepted.</summary>
public sealed class HttpTelemetryTransport : ITelemetryTransport
{
    /// <summary>Points telemetry at another service, such as a local one in test runs.</summary>
    public const string UrlVariable = "CYTANIA_TELEMETRY_URL";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpTelemetryTransport(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = ServiceEndpoint.Resolve(UrlVariable, baseUrl);
    }

    public async Task<bool> PostAsync(string route, object payload, CancellationToken cancellationToken)
    {
        using var content = new StringContent(
            JsonSerializer.Serialize(payload, payload.GetType(), TelemetryJson.Options),
            Encoding.UTF8,
            "application/json");
        try
        {
            using var response = await _http.PostAsync(_baseUrl + route, content, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}
