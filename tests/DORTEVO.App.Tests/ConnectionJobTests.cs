/*
 * End-to-end checks of the connection flow, driven through the shell view model the way the UI
 * would drive it. Each test builds a service provider from a fresh StandIns, runs commands and
 * then asserts on view-model state, log lines or files. Until polls with a deadline. StartAsync
 * initializes the shell and dismisses the welcome. Place, Country and DataFile build inputs and
 * paths that the other test classes reuse through a static import. Several tests dispose one
 * provider and build a second from the same StandIns, so they can check what the next start reads
 * back from files under XDG_DATA_HOME or from a tunnel still running. DORTEVO_API_URL is a process
 * environment variable, so a change to it stays in effect until something sets it again.
 */
using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Headless.XUnit;
using DORTEVO.App.Platform;
using DORTEVO.App.Services;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DORTEVO.App.Tests;

public class ConnectionJobTests
{
    /// <summary>Polls until <paramref name="done"/> holds, letting the dispatcher run between tries.</summary>
    internal static async Task Until(Func<bool> done, int seconds = 20)
    {
        // The condition is checked before each wait, so one that already holds returns at once.
        // With the default 20 s the loop makes roughly 400 tries, 50 ms apart.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // Assert.True throws once the deadline passes, so a condition that never holds fails
            // with "timed out" instead of hanging the test run.
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>Starts the shell as the program does, and leaves the welcome behind.</summary>
    internal static async Task<ShellViewModel> StartAsync(ServiceProvider services)
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        await shell.InitializeAsync();
        // A non-null StartError means initialization failed, which would make every later step
        // meaningless, so the helper fails right here.
        Assert.Null(shell.StartError);
        // Tests built on this helper begin past the welcome. AccountJobTests defines its own
        // StartAsync that leaves the welcome showing.
        shell.FinishWelcomeCommand.Execute(null);
        return shell;
    }

    /// <summary>
    /// City and server default to null. Tests pass a city id such as "de-ber" and a server id such
    /// as "de-ber-1" to narrow the target below the country.
    /// </summary>
    internal static RecentLocation Place(string label, string country, string code, string? city = null,
        string? server = null) => new(label, country, code, city, server);

    /// <summary>
    /// Searches both the free and the locked lists. Single throws when the name is missing or
    /// appears twice, so a change to the catalog fails here first.
    /// </summary>
    internal static CountryItem Country(LocationsViewModel places, string name) =>
        places.FreeCountries.Concat(places.LockedCountries).Single(c => c.Name == name);

    /// <summary>
    /// Path.Combine throws on null, so this needs XDG_DATA_HOME to be set in the test environment.
    /// </summary>
    internal static string DataFile(string name) =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "dortevo", name);

    [AvaloniaFact]
    public async Task FastestLocationConnects()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = services.GetRequiredService<ShellViewModel>();
        // Calls InitializeAsync itself instead of StartAsync, so the welcome is never dismissed
        // before the toggle.
        await shell.InitializeAsync();
        Assert.Null(shell.StartError);

        await shell.Home.ToggleCommand.ExecuteAsync(null);
        // The toggle command can return before the phase settles, so the test polls for Connected
        // instead of asserting right away.
        await Until(() => shell.Connection.Phase == ConnectionPhase.Connected);

        Assert.True(shell.Home.IsProtected);
        Assert.NotEmpty(shell.Home.EntryServer);
    }

    [AvaloniaFact]
    public async Task StartShowsItsErrorUntilTheApiIsBackThenReusesTheDeviceThroughASavedMirror()
    {
        using var stubs = new StandIns();
        // The same server under a different host name, so the router's BaseUrl shows which of the
        // two endpoints it used.
        var mirror = stubs.ApiUrl.Replace("127.0.0.1", "localhost");
        (await stubs.Http.PostAsJsonAsync(stubs.ApiUrl + "/test/mirrors",
            new { mirrors = new[] { new { type = MirrorTypes.Regular, endpoint = mirror } } })).EnsureSuccessStatusCode();
        // An endpoint the first start can't use, so InitializeAsync ends with a StartError instead
        // of throwing.
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", "http://127.0.0.1:1");
        // Declared outside the block so the device id outlives the first provider and can be
        // compared with the second start.
        string device;
        await using (var first = stubs.Services())
        {
            var shell = first.GetRequiredService<ShellViewModel>();
            await shell.InitializeAsync();
            Assert.NotNull(shell.StartError);

            // Back at the default endpoint: Try Again registers the device and keeps the mirror list.
            Environment.SetEnvironmentVariable("DORTEVO_API_URL", stubs.ApiUrl);
            await shell.StartCommand.ExecuteAsync(null);
            Assert.Null(shell.StartError);
            Assert.Equal(stubs.ApiUrl, first.GetRequiredService<IMirrorRouter>().Current.BaseUrl);
            device = first.GetRequiredService<DeviceService>().Current!.Id;
            // mirrors.json is written some time after start. Waiting until it holds the mirror
            // makes sure the second provider has a saved list to fall back on.
            await Until(() => File.Exists(DataFile("mirrors.json")) && File.ReadAllText(DataFile("mirrors.json")).Contains(mirror));
        }

        // The default endpoint down: the next start goes through the saved mirror, as the same device.
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", "http://127.0.0.1:1");
        await using var next = stubs.Services();
        await StartAsync(next);
        // The default endpoint is still unreachable, so the router's current BaseUrl must be the
        // saved mirror.
        Assert.Equal(mirror, next.GetRequiredService<IMirrorRouter>().Current.BaseUrl);
        Assert.Equal(device, next.GetRequiredService<DeviceService>().Current!.Id);
    }

    [AvaloniaFact]
    public async Task LocationsBrowseFilterSearchAndReconnectARecentPlace()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var places = shell.Locations;
        await Until(() => places.FreeCountries.Count > 0);
        Assert.Equal("Free locations", places.FreeHeader);
        Assert.True(places.HasLocked);

        // Japan opens the Plus sheet instead of its cities. ClosePlus clears the sheet so the
        // later steps work on the list again.
        await Country(places, "Japan").OpenCommand.ExecuteAsync(null);
        Assert.True(shell.IsPlusOpen);
        shell.ClosePlus();

        // A country opens its cities, a city row up to four servers, "Show all" the city's list; Back steps up.
        await Country(places, "Germany").OpenCommand.ExecuteAsync(null);
        var frankfurt = places.Cities.Single(c => c.Name == "Frankfurt");
        await frankfurt.ToggleCommand.ExecuteAsync(null);
        Assert.InRange(frankfurt.Servers.Count, 1, 4);
        await frankfurt.ShowAllCommand.ExecuteAsync(null);
        Assert.Equal(LocationLevel.City, places.Level);
        Assert.Equal(frankfurt.City.ServersAvailable, places.Servers.Count);
        await places.BackCommand.ExecuteAsync(null);
        Assert.Equal(LocationLevel.Country, places.Level);
        await places.BackCommand.ExecuteAsync(null);
        await Country(places, "United Kingdom").OpenCommand.ExecuteAsync(null);
        // United Kingdom has a single city, which the assertion expects to be expanded as soon as
        // the country opens.
        Assert.True(places.Cities.Single().IsExpanded);

        // The filter keeps one protocol on; a country without servers in it says why.
        await places.BackCommand.ExecuteAsync(null);
        await Country(places, "Netherlands").OpenCommand.ExecuteAsync(null);
        places.ProtocolOptions.Single(o => o.Protocol == Protocol.HYSTERIA2).IsEnabled = true;
        foreach (var option in places.ProtocolOptions) option.IsEnabled = false;
        // After every option is switched off, the saved settings still hold HYSTERIA2 alone, so
        // the filter never ends up empty.
        Assert.Equal([Protocol.HYSTERIA2], shell.SettingsStore.Data.Protocols);
        await Until(() => places.FilterEmptyTitle is not null);
        Assert.StartsWith("Netherlands has 2 servers, but none", places.FilterEmptyMessage);
        // Toggling all protocols brings back Protocols.All, and the Netherlands shows its one city
        // again.
        places.ToggleAllProtocolsCommand.Execute(null);
        Assert.Equal(Protocols.All, shell.SettingsStore.Data.Protocols);
        await Until(() => places.FilterEmptyTitle is null && places.Cities.Count == 1);

        // Search: cities of opened countries, servers from the list fetched once, countries.
        await places.BackCommand.ExecuteAsync(null);
        // Clearing the log first means the check below counts only the /servers requests made by
        // these searches.
        LogSink.Instance.Clear();
        places.SearchText = "am";
        await Until(() => places.SearchResults.Any(r => r.Title == "Amsterdam #1"));
        Assert.Contains(places.SearchResults, r => r.Title == "Amsterdam" && r.Subtitle.StartsWith("Netherlands"));
        places.SearchText = "germ";
        Assert.Equal("Germany", places.SearchResults.Single().Title);
        // Assert.Single fails on zero matching lines or on two, so a repeated fetch for the second
        // search would break this.
        Assert.Single(LogSink.Instance.Lines, l => l.Contains("GET Sdk /servers?"));
        places.SearchText = "";

        // A recent place reconnects in one click.
        await shell.ConnectAsync(Place("United Kingdom", "gb", "GB"));
        // The connect and then the toggle off leave United Kingdom in Recent and the tunnel down.
        // The Connected phase asserted next can then only come from ConnectRecent.
        await shell.Home.ToggleCommand.ExecuteAsync(null);
        await places.ShowAsync(false);
        await places.ConnectRecentCommand.ExecuteAsync(places.Recent.First());
        Assert.Equal(ConnectionPhase.Connected, shell.Connection.Phase);
        Assert.Equal("GB", shell.Home.LocationFlag);

        // A server found by search whose country's cities can't be fetched says so.
        places.SearchText = "Frankfurt #1";
        // The search runs over the server list already fetched, so the result is listed. Stopping
        // the API only now makes the country fetch behind Open fail.
        stubs.StopApi();
        await places.SearchResults.Single(r => r.Title == "Frankfurt #1").Open.ExecuteAsync(null);
        Assert.StartsWith("DORTEVO couldn’t load this country", places.LoadError);
    }

    [AvaloniaFact]
    public async Task ConnectsToACountryCityAndServerAndAutomaticallyOnTheNextStart()
    {
        using var stubs = new StandIns();
        await using (var services = stubs.Services())
        {
            var shell = await StartAsync(services);
            var (home, places, connection) = (shell.Home, shell.Locations, shell.Connection);
            var steps = new List<string>();
            // Takes one snapshot of the three step states each time Step moves above zero, which
            // gives the sequence asserted after the connect.
            connection.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(connection.Step) && connection.Step > 0)
                    steps.Add(string.Join(",", home.Steps.Select(s => s.State)));
            };
            await Until(() => places.FreeCountries.Count > 0);
            await Country(places, "Germany").OpenCommand.ExecuteAsync(null);
            await places.ConnectFastestCommand.ExecuteAsync(null);
            Assert.Equal(["Active,Pending,Pending", "Done,Active,Pending", "Done,Done,Active"], steps);
            Assert.Equal("Protected", home.Title);
            Assert.Equal("DE", home.LocationFlag);
            Assert.Equal($"{home.EntryServer} · {connection.Entry!.ProtocolName}", home.LocationSubtitle);
            Assert.NotEmpty(home.EntryLoad);
            Assert.Equal(2, home.Pins.Count);
            await Until(() => !connection.IsCheckingIp);
            Assert.Equal("IP 127.0.0.1 · Vienna, Austria", home.Subtitle);
            // The pattern pins only hours and minutes to zero, because the seconds depend on how
            // long the test took.
            Assert.Matches(@"^00:00:\d\d$", home.Elapsed);

            // Switching while connected asks first: to a city, then to one of its servers.
            var frankfurt = places.Cities.Single(c => c.Name == "Frankfurt");
            await frankfurt.ShowAllCommand.ExecuteAsync(null);
            // At the city level while connected, ConnectFastest asks for confirmation first. Once
            // confirmed, the target becomes the city de-fra instead of Germany.
            await places.ConnectFastestCommand.ExecuteAsync(null);
            Assert.StartsWith("Switch to", shell.Confirmation?.Title);
            await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
            Assert.Equal(new ConnectTarget.InCity("de-fra"), connection.Target!.Target);
            // Picks a server other than the current entry, so the switch shows up as a change in
            // Entry.ServerId.
            var server = places.Servers.First(s => s.Server.Id != connection.Entry!.ServerId);
            await server.ConnectCommand.ExecuteAsync(null);
            await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
            Assert.Equal(server.Server.Id, connection.Entry!.ServerId);

            await home.ToggleCommand.ExecuteAsync(null);
            Assert.Equal("Not protected", home.Title);
            shell.Settings.ConnectOnLaunch = true;
            // The setting is saved in the background. Polling the file for the JSON key makes sure
            // the next provider reads connect_on_launch as true.
            await Until(() => File.ReadAllText(DataFile("preferences.json")).Contains("\"connect_on_launch\":true"));
        }

        await using var next = stubs.Services();
        var again = await StartAsync(next);
        await Until(() => again.Connection.Phase == ConnectionPhase.Connected);
        // The new start connects on its own, and its target keeps the city of the last connection.
        Assert.Equal("de-fra", again.Connection.Target!.CityId);
    }

    [AvaloniaFact]
    public async Task MultihopAddsAndRemovesAnExitOnPlusAndOffersPlusOtherwise()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var (home, places) = (shell.Home, shell.Locations);
        await shell.ConnectAsync(Place("Germany", "de", "DE"));
        home.AddHopCommand.Execute(null);
        // Without Plus, AddHop opens the Plus sheet instead of starting to pick an exit.
        Assert.True(shell.IsPlusOpen);
        shell.ClosePlus();

        stubs.PlusOn(services.GetRequiredService<DeviceService>().Current!.Id);
        // Turning Plus on in StandIns only shows up after a refresh, so RefreshAsync runs before
        // AddHop is tried again.
        await services.GetRequiredService<PlusService>().RefreshAsync();
        home.AddHopCommand.Execute(null);
        Assert.True(places.IsPickingExit);
        await Until(() => places.FreeCountries.Any(c => c.Name == "Japan"));
        // While an exit is being picked, the entry's country is disabled and labelled as the
        // entry. Once the exit is connected, it is enabled again.
        Assert.True(Country(places, "Germany").IsDisabled);
        Assert.Equal("Entry country", Country(places, "Germany").Subtitle);

        await Country(places, "Japan").OpenCommand.ExecuteAsync(null);
        await places.ConnectFastestCommand.ExecuteAsync(null);
        Assert.True(home.IsMultihop);
        Assert.Equal("Germany · Frankfurt", home.EntryPlace);
        Assert.Equal("Japan · Tokyo", home.ExitPlace);
        Assert.EndsWith("Traffic enters in Germany and leaves from Japan.", home.MultihopNote);
        Assert.False(Country(places, "Germany").IsDisabled);

        await home.RemoveHopCommand.ExecuteAsync(null);
        Assert.False(home.IsMultihop);
        Assert.Equal(ConnectionPhase.Connected, shell.Connection.Phase);
    }

    [AvaloniaFact]
    public async Task RecoversFromTheServiceStoppingAndTheNetworkGoingAndAdoptsItsTunnelOnTheNextStart()
    {
        using var stubs = new StandIns();
        string server;
        await using (var services = stubs.Services())
        {
            var shell = await StartAsync(services);
            var connection = shell.Connection;
            await shell.ConnectAsync(Place("Netherlands", "nl", "NL"));
            var phases = new List<ConnectionPhase>();
            connection.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(connection.Phase)) phases.Add(connection.Phase);
            };
            LogSink.Instance.Clear();
            StandIns.StopService();
            // The assertion waits for exactly Reconnecting followed by Connected. Any extra phase
            // recorded in between, such as Failed, would keep SequenceEqual false until the
            // timeout.
            await Until(() => phases.SequenceEqual([ConnectionPhase.Reconnecting, ConnectionPhase.Connected]));
            Assert.Contains(LogSink.Instance.Lines, l => l.EndsWith("[notify] Connection dropped"));

            // NetworkChange can't be made to fire here; its event on the platform is raised instead.
            var platform = (LinuxPlatform)services.GetRequiredService<IPlatform>();
            // A field-like event is backed by a private field of the same name that holds the
            // subscribed delegates. Invoking that delegate reaches every handler, just as raising
            // the event would.
            var raise = (EventHandler<bool>)typeof(LinuxPlatform)
                .GetField(nameof(LinuxPlatform.NetworkAvailabilityChanged), BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(platform)!;
            raise(platform, false);
            await Until(() => shell.Home.Title == "No internet");
            raise(platform, true);
            await Until(() => connection.Phase == ConnectionPhase.Connected);
            // The server id is kept so the next start can be checked to take over this tunnel
            // instead of picking a new one.
            server = connection.Entry!.ServerId;
        }

        // Started again while the tunnel it saved is still up: it is taken over.
        await using var next = stubs.Services();
        var again = await StartAsync(next);
        // There is no Until here: the phase is already Connected when StartAsync returns, because
        // the tunnel is adopted during start.
        Assert.Equal(ConnectionPhase.Connected, again.Connection.Phase);
        Assert.Equal(server, again.Connection.Entry!.ServerId);
    }

    [AvaloniaFact]
    public async Task ConnectionSettingsReconnectAsThePolicySays()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var (connection, settings) = (shell.Connection, shell.Settings);
        // Allowing only WIREGUARD makes the first entry protocol predictable, so the later switch
        // to XRAY is visible.
        shell.SettingsStore.Update(d => d with { Protocols = [Protocol.WIREGUARD] });
        await shell.ConnectAsync(Place("Germany · Berlin", "de", "DE", "de-ber"));
        Assert.Equal(Protocol.WIREGUARD, connection.Entry!.Protocol);

        // Ask first: the reconnect, once confirmed, goes out over an obfuscated protocol, though
        // none of the chosen ones is.
        settings.AdvancedObfuscation = true;
        await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
        Assert.Equal(Protocol.XRAY, connection.Entry!.Protocol);

        settings.Reconnect = SettingsViewModel.ReconnectChoices.Single(c => c.Value == ReconnectPolicy.Always);
        var since = connection.ConnectedSince;
        settings.ChooseDnsCommand.Execute(SettingsViewModel.DnsOptions.Single(o => o.Provider == DnsProvider.Cloudflare));
        Assert.Null(shell.Confirmation);
        // Under Always, a DNS change reconnects at once without asking. The new ConnectedSince
        // marks the fresh session.
        await Until(() => connection.IsConnected && connection.ConnectedSince != since);
        Assert.Equal(["1.1.1.1", "1.0.0.1"], shell.SettingsStore.DnsServers);

        settings.Reconnect = SettingsViewModel.ReconnectChoices.Single(c => c.Value == ReconnectPolicy.Later);
        since = connection.ConnectedSince;
        settings.ChooseDnsCommand.Execute(SettingsViewModel.DnsOptions.Single(o => o.Provider == DnsProvider.Google));
        Assert.Null(shell.Confirmation);
        // Under Later, the DNS choice is saved, but there is no prompt, the session keeps its
        // ConnectedSince and the phase stays Connected.
        Assert.Equal(since, connection.ConnectedSince);
        Assert.Equal(ConnectionPhase.Connected, connection.Phase);
    }
}
