using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evrizo.Tests.Infrastructure;

/// <summary>An HTTP server on 127.0.0.1 that answers each request from the handler, until disposed.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LoopbackServer(Func<HttpListenerRequest, string, Task<(int Status, string Body)>> handler)
    {
        // Port 0 asks the OS for a free port, which is released for HttpListener, since prefixes
        // need an explicit port. Another process could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        // Fire-and-forget loop. It ends when GetContextAsync throws after Close.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The whole request body is read before the handler runs, and passed as a string.
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var (status, body) = await handler(context.Request, await reader.ReadToEndAsync());
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                // Write errors are ignored because the client may already have gone, as in the
                // timeout tests.
                try
                {
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// Closing stops listening, which ends the accept loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
