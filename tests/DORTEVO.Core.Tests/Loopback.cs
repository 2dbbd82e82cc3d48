using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORTEVO.Core.Mirrors;

// The API address is one process-wide setting, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DORTEVO.Core.Tests;

/// <summary>A tiny HTTP server on 127.0.0.1 that answers through <c>answer</c> and records what it got.</summary>
public sealed class Loopback : IDisposable
{
    public sealed record Seen(string Method, string Path, NameValueCollection Headers);

    public const string Healthy = """{"data":{"status":"OK"}}""";

    private readonly HttpListener _listener = new();
    public string Url { get; }
    public ConcurrentQueue<Seen> Requests { get; } = new();

    public Loopback(Func<string, string, (int Status, string Body)> answer)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                Requests.Enqueue(new Seen(ctx.Request.HttpMethod, path, ctx.Request.Headers));
                var (status, body) = answer(ctx.Request.HttpMethod, path);
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>Points the API setting, and so <see cref="ActiveEndpoint.Default"/>, at <paramref name="url"/>.</summary>
    public static void UseAsApi(string url) => Environment.SetEnvironmentVariable(ActiveEndpoint.ApiUrlVariable, url);

    /// <summary>A loopback address nothing listens on: connecting fails at once.</summary>
    public static string ClosedUrl => $"http://127.0.0.1:{FreePort()}";

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
