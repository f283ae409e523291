/*
 * Picks a free loopback port, and the constructor starts an unawaited loop that answers requests
 * on the thread pool until Dispose closes the listener, which makes the pending wait throw and
 * ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace IxdaRo.Launcher.Tests;

/// A download server on 127.0.0.1 for the tests: serves the bodies put in Files by path and counts requests.
sealed class ReleaseServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public int Requests;
    public string Url { get; }

    public ReleaseServer()
    {
        // Port 0 lets the OS choose a free port, and the probe is stopped so the HttpListener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The count is incremented with Interlocked because tests read it from another thread.
            Interlocked.Increment(ref Requests);
            // Only the path is matched, so a query string is ignored, and an unknown path gets a
            // 404 with no body.
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else context.Response.StatusCode = 404;
            // Close completes the response.
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
