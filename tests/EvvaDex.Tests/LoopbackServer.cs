/*
 * Serves canned HTTP replies on a loopback port so tests can drive real HTTP clients. The
 * constructor picks a port, starts the listener and loops on a background task. For each request
 * it logs the path and body, then asks the supplied function for the reply. A reply whose declared
 * Length exceeds its body is written and then aborted, so the client sees a truncated transfer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvvaDex.Tests;

/// <summary>A reply served by <see cref="LoopbackServer"/>; a Length above the body's cuts the connection short.</summary>
internal sealed record LoopbackReply(int Status, string Type, byte[] Body, long? Length = null)
{
    /// <summary>
    /// Encodes the body as UTF-8 and leaves Length null, so the declared length equals the byte
    /// count.
    /// </summary>
    public static LoopbackReply Text(string type, string body, int status = 200) => new(status, type, Encoding.UTF8.GetBytes(body));
}

/// <summary>An HttpListener on 127.0.0.1 with a free port; it records each request's path and query, and its body.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Uri Root { get; }
    public List<string> Requests { get; } = [];
    public List<string> Bodies { get; } = [];

    public LoopbackServer(Func<string, LoopbackReply> respond)
    {
        Root = new($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Root.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop
                // and the task.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.PathAndQuery;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Both lists are updated under one lock, so Requests[i] and Bodies[i] always
                // describe the same request.
                lock (Requests) { Requests.Add(path); Bodies.Add(body); }
                var reply = respond(path);
                try
                {
                    context.Response.StatusCode = reply.Status;
                    context.Response.ContentType = reply.Type;
                    context.Response.ContentLength64 = reply.Length ?? reply.Body.Length;
                    await context.Response.OutputStream.WriteAsync(reply.Body);
                    // With Length 5000 and a 1000-byte body, the header promises 5000 bytes; Abort
                    // then drops the connection after 1000 instead of completing the response.
                    if (reply.Length > reply.Body.Length) context.Response.Abort(); else context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        });
    }

    /// <summary>
    /// Port 0 asks the operating system for any free port, and the probe is stopped so HttpListener
    /// can bind that port next.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
