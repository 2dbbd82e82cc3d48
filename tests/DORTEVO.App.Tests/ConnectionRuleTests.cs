/*
 * Checks the rules the connection flow keeps when things go wrong. The tests start the shell from
 * StandIns configured with settings for the service (svc) or the API (api), then read the outcome
 * from connection phases, errors and LogSink lines. Logged scans the captured log for a substring,
 * and tests clear the log before the steps they inspect so that earlier lines can't satisfy a
 * check. Until, StartAsync and Place come from ConnectionJobTests through the static import.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using DORTEVO.App.Services;
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DORTEVO.App.Tests.ConnectionJobTests;

namespace DORTEVO.App.Tests;

/// <summary>The rules the connection jobs rest on: retries, unusable servers, enrolment, the exit's tries.</summary>
public class ConnectionRuleTests
{
    /// <summary>
    /// A substring match over every captured line, so "try 1 of 3" also matches inside a longer
    /// message.
    /// </summary>
    private static bool Logged(string text) => LogSink.Instance.Lines.Any(l => l.Contains(text));

    [AvaloniaFact]
    public async Task FailuresAreRetriedWithAGrowingBackoffUpToTheLimitAndASupersededTryStaysQuiet()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var connection = shell.Connection;
        // Without pkexec the tunnel service can't be started, which another try may get past.
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // Removes every PATH directory that contains pkexec. The finally block puts PATH back so
        // later tests can start the service.
        Environment.SetEnvironmentVariable("PATH",
            string.Join(':', path.Split(':').Where(d => !File.Exists(Path.Combine(d, "pkexec")))));
        try
        {
            LogSink.Instance.Clear();
            var clock = Stopwatch.StartNew();
            // ToggleCommand awaits every try and every backoff, so Phase and Error are final when
            // it returns.
            await shell.Home.ToggleCommand.ExecuteAsync(null);
            Assert.Equal(ConnectionPhase.Failed, connection.Phase);
            Assert.True(clock.Elapsed.TotalSeconds >= 6);  // 2 s after the first try, 4 s after the second
            Assert.True(Logged("try 3 of 3"));
            Assert.StartsWith("The tunnel couldn't be set up", connection.Error);

            // Retry fails its first try again; a connect during the backoff takes over without a word.
            var phases = new List<ConnectionPhase>();
            connection.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(connection.Phase)) phases.Add(connection.Phase);
            };
            LogSink.Instance.Clear();
            // The retry is not awaited yet, so the connect below can begin while the retry is
            // waiting out its backoff.
            var retry = shell.Home.RetryCommand.ExecuteAsync(null);
            await Until(() => Logged("try 1 of 3"));
            // PATH is restored before the new connect so that it can start the tunnel service.
            Environment.SetEnvironmentVariable("PATH", path);
            await shell.ConnectAsync(Place("Netherlands", "nl", "NL"));
            await retry;
            Assert.Equal(ConnectionPhase.Connected, connection.Phase);
            // The superseded retry still finishes, yet no Failed phase is recorded and Error stays
            // null.
            Assert.DoesNotContain(ConnectionPhase.Failed, phases);
            Assert.Null(connection.Error);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task UnusableServersAreSkippedButAPickedServerOrAnEmptyPlaceFailsAtOnceInWords()
    {
        // The service is given WIREGUARD as its only protocol, so servers using other protocols
        // turn out unusable.
        using var stubs = new StandIns(svc: new() { ["DORTEVO_SVC_PROTOCOLS"] = "WIREGUARD" });
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var connection = shell.Connection;

        // Fastest offers two V2Ray servers before a WireGuard one.
        LogSink.Instance.Clear();
        await shell.Home.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(ConnectionPhase.Connected, connection.Phase);
        Assert.Equal(Protocol.WIREGUARD, connection.Entry!.Protocol);
        Assert.True(Logged("try 2 of 3"));

        await shell.Home.ToggleCommand.ExecuteAsync(null);
        LogSink.Instance.Clear();
        await shell.ConnectAsync(Place("Germany · Frankfurt", "de", "DE", "de-fra", "de-fra-2"));
        // A server named in the target that turns out unusable fails on the first try with this
        // message. No second try is logged.
        Assert.Equal("This server's setup isn't supported. Pick another server.", connection.Error);
        Assert.False(Logged("try 2 of 3"));

        shell.SettingsStore.Update(d => d with { Protocols = [Protocol.HYSTERIA2] });
        await shell.ConnectAsync(Place("Netherlands", "nl", "NL"));
        Assert.Equal(ConnectionPhase.Failed, connection.Phase);
        // With only HYSTERIA2 allowed, no server in the Netherlands matches, and the error names
        // that cause.
        Assert.StartsWith("No server here speaks the protocols you picked.", connection.Error);
    }

    [AvaloniaFact]
    public async Task TheEnrolmentIsWaitedOutAndACancelDuringItStaysQuiet()
    {
        // The API holds back device enrolment for 4 s, long enough for the cancel to land during
        // it.
        using var stubs = new StandIns(api: new() { ["DORTEVO_STUB_ENROL_SECONDS"] = "4" });
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var connection = shell.Connection;

        var connecting = shell.Home.ToggleCommand.ExecuteAsync(null);
        await Until(() => connection.Step == 2 && Logged("device access is still being set up"));
        await shell.Home.CancelCommand.ExecuteAsync(null);
        // The cancelled connect ends Disconnected with no Error, so a cancel during enrolment is
        // not reported as a failure.
        await connecting;
        Assert.Equal(ConnectionPhase.Disconnected, connection.Phase);
        Assert.Null(connection.Error);

        // A fresh toggle after the cancel still connects, so the cancel left nothing behind that
        // blocks the next try.
        await shell.Home.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(ConnectionPhase.Connected, connection.Phase);
    }

    [AvaloniaFact]
    public async Task TheExitHasTriesOfItsOwnAndItsFailureLeavesTheEntryUp()
    {
        using var stubs = new StandIns(svc: new() { ["DORTEVO_SVC_PROTOCOLS"] = "WIREGUARD" });
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var connection = shell.Connection;
        // Turning Plus on for this device makes a second hop available.
        stubs.PlusOn(services.GetRequiredService<DeviceService>().Current!.Id);
        shell.SettingsStore.Update(d => d with { Protocols = [Protocol.WIREGUARD, Protocol.V2RAY, Protocol.XRAY] });
        await shell.ConnectAsync(Place("Germany · Berlin", "de", "DE", "de-ber", "de-ber-1"));
        var us = Place("United States", "us", "US");

        // New York #2 (XRay) and Los Angeles #1 (V2Ray) turn out unusable; the third try takes New York #1.
        await connection.AddHopAsync(us);
        Assert.Equal("us-nyc-1", connection.Exit?.ServerId);
        await connection.RemoveHopAsync();

        shell.SettingsStore.Update(d => d with { Protocols = [Protocol.V2RAY, Protocol.XRAY] });
        await connection.AddHopAsync(us);
        // Without WIREGUARD no US server can be used, so the hop fails and Exit stays null. The
        // Berlin entry stays Connected.
        Assert.Null(connection.Exit);
        Assert.Equal("DORTEVO can't use the other servers here right now. Pick another location.", connection.Error);
        Assert.Equal(ConnectionPhase.Connected, connection.Phase);
        Assert.Equal("de-ber-1", connection.Entry!.ServerId);
    }

    [AvaloniaFact]
    public async Task ADeadServerOrExitIsLeftForAnotherOfItsLocation()
    {
        // The API is set up so that nl-ams-2 and us-nyc-2 take a connection but pass no traffic.
        using var stubs = new StandIns(api: new() { ["DORTEVO_STUB_SILENT_SERVERS"] = "nl-ams-2,us-nyc-2" });
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var connection = shell.Connection;
        stubs.PlusOn(services.GetRequiredService<DeviceService>().Current!.Id);
        // Every protocol is allowed, so the least loaded server is picked whatever protocol it
        // uses.
        shell.SettingsStore.Update(d => d with { Protocols = [.. Protocols.All] });

        // Amsterdam #2, the least loaded, connects but passes nothing; the retry takes Amsterdam #1.
        await shell.ConnectAsync(Place("Netherlands", "nl", "NL"));
        Assert.Equal("nl-ams-2", connection.Entry!.ServerId);
        // The long waits give the traffic check time to notice the dead entry: up to 90 s to start
        // Reconnecting, then 30 s to connect again.
        await Until(() => connection.Phase == ConnectionPhase.Reconnecting, 90);
        await Until(() => connection.Phase == ConnectionPhase.Connected, 30);
        Assert.Equal("nl-ams-1", connection.Entry!.ServerId);

        // So with the exit: New York #2 passes nothing, and Los Angeles #1 takes over.
        await connection.AddHopAsync(Place("United States", "us", "US"));
        Assert.Equal("us-nyc-2", connection.Exit?.ServerId);
        await Until(() => connection.Exit?.ServerId == "us-lax-1", 90);
        // Error stays null because replacing the exit succeeded.
        Assert.Null(connection.Error);
    }
}
