/*
 * Runs LicenseActivationClient against a local HTTP server whose reply status the test changes
 * between calls. It checks that each refusal maps to its own outcome, that a dead server gives
 * NetworkError, and that no token file is ever written.
 */
using System.Net.Http;
using CytaNia.App.Services.Licensing;
using CytaNia.Core.Licensing;

namespace CytaNia.Tests.App;

public sealed class LicenseActivationTests
{
    [Fact]
    public async Task RefusedOrUnreachableActivation_StoresNothing_AndNeverThrows()
    {
        var path = Path.Combine(Path.GetTempPath(), "cytania-tests", Guid.NewGuid().ToString("N"), "license.json");
        // The store and the client get the same machine-id delegate, so the hash sent in the
        // request matches what a stored token would be checked against.
        var store = new LicenseTokenStore(path, new LicenseVerifier("HPsdubS5phJjnNH9CuHQR3/h6KyDaZ4nn+7h/n3mWGk="), () => "abc123");
        // The handler closure captures this variable, so reassigning it changes the reply to the
        // next request without restarting the server.
        var status = 400;
        // A licence service stand-in: it always refuses.
        using var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, status));
        var client = new LicenseActivationClient(new HttpClient(), store, () => "abc123", server.BaseUrl + "activate");

        var invalid = await client.ActivateAsync("CYT-0000-0000");
        Assert.Equal(LicenseActivationOutcome.InvalidKey, invalid.Outcome);
        // Exactly one request has been seen, and its JSON body carries the delegate's value under
        // machine_id_hash.
        Assert.Contains("\"machine_id_hash\":\"abc123\"", Assert.Single(server.Requests).Body);
        status = 409;
        Assert.Equal(LicenseActivationOutcome.MachineLimit, (await client.ActivateAsync("CYT-0000-0000")).Outcome);
        status = 500;
        Assert.Equal(LicenseActivationOutcome.ServerError, (await client.ActivateAsync("CYT-0000-0000")).Outcome);

        // Disposing closes the listener, so the next call cannot connect and must come back as
        // NetworkError instead of throwing.
        server.Dispose();
        var offline = await client.ActivateAsync("CYT-0000-0000");
        Assert.Equal(LicenseActivationOutcome.NetworkError, offline.Outcome);
        Assert.False(offline.Success);
        Assert.False(File.Exists(path));
        Assert.False(store.LoadVerified().IsValid);
    }
}
