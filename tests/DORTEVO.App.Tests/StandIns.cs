using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace DORTEVO.App.Tests;

/// <summary>
/// The stand-ins from stubs/ for one test, on a clean user: the API on a free loopback port with
/// the program's settings pointed at it, and the tunnel service (built next to the tests, where
/// VpnHelper looks for it) started through stubs/bin's pkexec. Ends both when disposed.
/// </summary>
public sealed class StandIns : IDisposable
{
    public static string Root { get; } = FindRoot();

    private static readonly string Configuration =
        typeof(StandIns).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";

    private readonly Process _api;

    public string ApiUrl { get; }

    public HttpClient Http { get; } = new();

    /// <param name="api">Settings for the API stand-in (its DORTEVO_STUB_* variables).</param>
    /// <param name="svc">Settings for the tunnel-service stand-in (DORTEVO_SVC_PROTOCOLS).</param>
    public StandIns(Dictionary<string, string>? api = null, Dictionary<string, string>? svc = null)
    {
        CleanUser.Use();
        ApiUrl = $"http://127.0.0.1:{FreePort()}";
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", ApiUrl);
        Environment.SetEnvironmentVariable("DORTEVO_DOWNLOADS_URL", ApiUrl);
        Environment.SetEnvironmentVariable("DORTEVO_SVC_PROTOCOLS", svc?.GetValueOrDefault("DORTEVO_SVC_PROTOCOLS"));
        var bin = Path.Combine(Root, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(bin + ":", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);

        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", "api", "bin", Configuration, "net10.0", "DORTEVO.Stubs.Api.dll"));
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add(ApiUrl);
        foreach (var (key, value) in api ?? new Dictionary<string, string>()) psi.Environment[key] = value;
        _api = Process.Start(psi)!;
        _api.OutputDataReceived += (_, _) => { };
        _api.BeginOutputReadLine();
        for (var tries = 0; ; tries++)
        {
            try
            {
                if (Http.GetAsync(ApiUrl + "/health").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) when (tries < 100) { }
            Thread.Sleep(100);
        }
    }

    /// <summary>The program's services, joined as the program joins them.</summary>
    public ServiceProvider Services() => App.ConfigureServices();

    /// <summary>The test's own call, which the program never makes, that turns a device's Plus on.</summary>
    public void PlusOn(string deviceId) =>
        Http.PostAsync($"{ApiUrl}/test/plus?device={deviceId}", null).Result.EnsureSuccessStatusCode();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DORTEVO.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Stops the test's tunnel service the way the system stops it (SIGTERM).</summary>
    public static void StopService()
    {
        var socket = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!, "dortevo", "dortevo.sock");
        using var pkill = Process.Start("pkill", ["-TERM", "-f", "--", "--user-socket " + socket]);
        pkill.WaitForExit();
    }

    /// <summary>Ends the API stand-in, so every request the program makes from here fails.</summary>
    public void StopApi()
    {
        _api.Kill();
        _api.WaitForExit();
    }

    public void Dispose()
    {
        StopApi();
        // The tunnel service outlives the program, as the real one does; this test's copy goes.
        StopService();
        Http.Dispose();
    }
}
