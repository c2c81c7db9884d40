// Stand-in for the EvvaDex licence server, which cannot be had here. It listens on http://127.0.0.1:<port>/ (the port
// given on the command line) and refuses every request with 403 {"status":"Rejected"}, which HttpLicenceIssuer reads
// as Rejected: no trial, activation or deactivation is ever granted and no licence is issued.
using System.Net;
using System.Text;

namespace LicenceServer;

public static class Program
{
    private static readonly byte[] Refusal = Encoding.UTF8.GetBytes("{\"status\":\"Rejected\"}");

    public static Task Main(string[] args) => RunAsync(int.Parse(args[0]), CancellationToken.None);

    /// <summary>Listens from the moment it returns until cancelled.</summary>
    public static async Task RunAsync(int port, CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var stop = cancellationToken.Register(listener.Stop);
        Console.WriteLine($"Refusing every licence request on http://127.0.0.1:{port}/");
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException && cancellationToken.IsCancellationRequested)
            {
                return;
            }

            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Refusal, CancellationToken.None);
            context.Response.Close();
        }
    }
}
