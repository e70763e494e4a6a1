using System.Net;
using System.Net.Sockets;

// The 001 classes share static state (CustomerSessionStore) and fixed folders, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParakendeTakip.Tests;

/// <summary>Loopback HTTP servers for the tests; every address is 127.0.0.1 on a free port.</summary>
internal static class LocalHttp
{
    public static string FreePrefix()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public static HttpClient Client(string prefix) => new() { BaseAddress = new Uri(prefix), Timeout = TimeSpan.FromSeconds(10) };

    public static HttpListener Serve(string prefix, Func<HttpListenerRequest, byte[]?> answer)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                byte[]? body = answer(context.Request);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
