using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using DORTEVO.Core.Api;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Storage;
using System.Net;

namespace DORTEVO.Core.Services;

/// <summary>
/// Connects this device: picks a server for the chosen location, fetches its credentials, asks
/// the local helper to bring the hops up, and keeps watching that the tunnel survives.
/// </summary>
public sealed partial class ConnectionService : ObservableObject
{
    /// <summary>How long a brand-new device's access is waited for while it's still being set up.</summary>
    static readonly TimeSpan EnrolmentWait = TimeSpan.FromSeconds(30);

    /// <summary>How long after a tunnel change nothing getting through counts as a dead tunnel.</summary>
    static readonly TimeSpan NoTrafficAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Counts the first try too; both connect and exit tries are held to it.
    /// </summary>
    const int ConnectAttempts = 3;

    /// <summary>How long the watcher waits for the public IP lookup per poll.</summary>
    static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    readonly SdkApi _sdk;
    readonly IVpnHelper _helper;
    readonly SettingsService _settings;
    readonly DeviceService _devices;
    readonly LocationService _locations;
    readonly IPlatform _platform;
    readonly INotifier _notifier;
    readonly JsonFile<ActiveConnection> _active;
    readonly ILogger<ConnectionService> _log;
    CancellationTokenSource? _connectCts;
    RecentLocation? _location;
    string? _failedWith;
    /// <summary>
    /// Numbers each tunnel change, so a traffic watcher can tell a newer change has taken over.
    /// </summary>
    int _tunnelChange;
    int _attempt;
    int _hopAttempt;
    /// <summary>
    /// Server ids found unusable during one run of connect tries; emptied when a new run starts.
    /// </summary>
    readonly HashSet<string> _unusable = [];
    readonly HashSet<string> _unusableExits = [];

    /// <summary>The location the exit was asked for.</summary>
    RecentLocation? _exitLocation;
    /// <summary>The exit is to be put back once the tunnel is up again.</summary>
    bool _recoveringExit;
    /// <summary>Bumped by each connect, disconnect and recovery, so work started for an older one can tell it's stale.</summary>
    int _recovery;
    /// <summary>Someone asked to come down, so the tunnel dropping now is ours.</summary>
    bool _disconnecting;
    /// <summary>The traffic check after the last tunnel change.</summary>
    Task? _tunnelCheck;
    /// <summary>The service told us it's going, so it may come straight back to reconnect us.</summary>
    bool _serviceStopping;

    public ConnectionService(SdkApi sdk, IVpnHelper helper, SettingsService settings,
        DeviceService devices, LocationService locations, IPlatform platform,
        INotifier notifier, JsonFile<ActiveConnection> active, ILogger<ConnectionService> log)
    {
        _sdk = sdk;
        _helper = helper;
        _settings = settings;
        _devices = devices;
        _locations = locations;
        _platform = platform;
        _notifier = notifier;
        _active = active;
        _log = log;

        // The events come in off the UI thread; marshal them to it.
        _helper.TunnelEvent += (_, e) => _platform.Post(() => _ = OnTunnelEventAsync(e.Event, e.Message));
        _platform.NetworkAvailabilityChanged += (_, up) => _platform.Post(() => _ = OnNetworkChangedAsync(up));

        // A failure's own words may be about the protocols or DNS servers it was tried with,
        // so they go when those change.
        _settings.PropertyChanged += (_, _) =>
        {
            if (Phase == ConnectionPhase.Failed && _failedWith != SettingsKey())
            {
                Error = null;
                Phase = ConnectionPhase.Disconnected;
            }
        };
    }

    /// <summary>
    /// Changes whenever the filtered protocols or the DNS servers change; any difference clears a
    /// failure.
    /// </summary>
    string SettingsKey() =>
        Protocols.Filter(_settings.ConnectProtocols) + "|" + string.Join(',', _settings.DnsServers);

    public bool IsConnected => Phase == ConnectionPhase.Connected;
    public bool IsBusy => Phase is ConnectionPhase.Connecting or ConnectionPhase.Reconnecting;
    public bool IsMultihop => Exit != null;

    [ObservableProperty]
    ConnectionPhase _phase;

    [ObservableProperty]
    int _step;

    /// <summary>
    /// Connected, but the public IP lookup through the tunnel hasn't come back yet. While it
    /// hasn't, the page shows "Checking..." instead of an address the tunnel may never lead to.
    /// </summary>
    [ObservableProperty]
    bool _isCheckingIp;

    [ObservableProperty]
    RecentLocation? _target;

    [ObservableProperty]
    HopInfo? _entry;

    [ObservableProperty]
    HopInfo? _exit;

    [ObservableProperty]
    bool _isChangingHop;

    [ObservableProperty]
    DateTimeOffset? _connectedSince;

    [ObservableProperty]
    IpInfo? _publicIp;

    /// <summary>The lookup from before connecting, to compare against.</summary>
    [ObservableProperty]
    IpInfo? _homeIp;

    /// <summary>What failed, in the user's words. No stack traces, no jargon.</summary>
    [ObservableProperty]
    string? _error;

    partial void OnPhaseChanged(ConnectionPhase value)
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsBusy));
    }

    partial void OnExitChanged(HopInfo? value) => OnPropertyChanged(nameof(IsMultihop));

    // ---- restore on launch ----

    /// <summary>
    /// Reads the helper's status and adopts a live tunnel so last session's connection survives
    /// closing the app. Only a connection this app saved is adopted.
    /// </summary>
    public async Task RestoreAsync()
    {
        try
        {
            var status = await _helper.StatusAsync();
            if (status.State == TunnelState.Connected && await _active.LoadAsync() is { } active)
            {
                Entry = active.Entry;
                // The saved exit is adopted only when the helper reports more than one server;
                // otherwise it is dropped even if the file names one.
                Exit = status.ServerIds.Count > 1 ? active.Exit : null;
                _exitLocation = Exit != null ? active.ExitLocation : null;
                ConnectedSince = active.Since;
                _location = active.Location;
                Target = active.Location;
                Phase = ConnectionPhase.Connected;
                _log.LogInformation("connection: restored {Server}", active.Entry.ServerName);
            }
            else
            {
                // No live tunnel, or none this app saved: a stale file would offer a wrong restore
                // next time.
                DeleteActive();
            }
        }
        catch (Exception e)
        {
            // The helper is still coming up, or nothing is installed. Nothing is connected to
            // restore either way.
            _log.LogInformation("connection: no helper status yet: {Error}", e.Message);
        }

        // Runs on every path, including a helper that couldn't be reached.
        await RefreshIpAsync();
    }

    /// <summary>
    /// The location an exit connection was asked for, whether the helper is still connecting
    /// it or has lost it. Null only when there's no exit at all.
    /// </summary>
    public RecentLocation? ExitLocation => Exit != null || _recoveringExit ? _exitLocation : null;

    // ---- connect ----

    /// <summary>Brings the tunnel up to a location.</summary>
    public Task ConnectAsync(RecentLocation location)
    {
        _recoveringExit = false;  // asked for a location, not for the one that dropped
        _recovery++;              // and whatever a reconnect in flight meant to hop onto, it isn't
        return ConnectTriesAsync(location);
    }

    Task ConnectTriesAsync(RecentLocation location)
    {
        // ConnectAttemptAsync increments before trying, so the first try counts as 1.
        _attempt = 0;
        _unusable.Clear();
        return ConnectAttemptAsync(location);
    }

    /// <summary>
    /// Connects again to last session's location and exit, without announcing a drop, when
    /// nothing is connected.
    /// </summary>
    public async Task ResumeAsync(RecentLocation location, RecentLocation? exit)
    {
        // Only from Disconnected; a live, failed or offline state is left alone.
        if (Phase != ConnectionPhase.Disconnected) return;
        _location = location;
        Target = location;
        _exitLocation = exit;

        if (!_platform.IsNetworkAvailable)
        {
            // Remembered, so the network coming back reconnects to both.
            _recoveringExit = exit != null;
            Phase = ConnectionPhase.Offline;
            return;
        }

        // announce false: no "Connection dropped" notice for a resume.
        await RecoverAsync(location, exit, announce: false);
    }

    async Task ConnectAttemptAsync(RecentLocation location)
    {
        _attempt++;
        // Superseding an earlier attempt cancels its token, so that attempt's catch stays quiet
        // instead of showing a failure.
        _connectCts?.Cancel();
        var cts = _connectCts = new CancellationTokenSource();
        _location = location;
        Target = location;
        Error = null;
        Exit = null;  // a multihop is built up over the one connection, not carried across it
        // During a reconnect PublicIp may still be the tunnel's address, so only a lookup taken
        // while nothing was connected becomes the home IP.
        if (Phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed && PublicIp != null)
            HomeIp = PublicIp;  // now the one to compare against

        // A reconnect keeps saying it's reconnecting.
        if (Phase != ConnectionPhase.Reconnecting) Phase = ConnectionPhase.Connecting;
        Step = 1;
        // Compared after the change to tell when the lookup goes through the new tunnel.
        var ipBefore = PublicIp?.Ip;

        Credentials? creds = null;
        try
        {
            await _helper.CheckReadyAsync(cts.Token);

            var target = await TargetAsync(location.Target, _unusable, cts.Token);
            Step = 2;
            creds = await CredentialsAsync(target, _settings.ConnectProtocols, cts.Token);

            Step = 3;
            var hop = await DescribeAsync(creds);
            Entry = hop;

            await _helper.ConnectAsync(Hop(creds), _settings.DnsServers, cts.Token);
            // A cancel that arrived while the helper was connecting stops here, before the phase
            // says Connected.
            cts.Token.ThrowIfCancellationRequested();

            ConnectedSince = DateTimeOffset.Now;
            IsCheckingIp = true;
            Phase = ConnectionPhase.Connected;
            Step = 0;
            _settings.RememberLocation(location);
            await SaveActiveAsync();
            // Kept so a recovery can wait for this check before adding an exit.
            _tunnelCheck = AfterTunnelChangeAsync(creds.ConnectionId, ipBefore, NoTrafficAsync);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Nothing is shown or changed; whoever cancelled decides the phase.
            _log.LogInformation("connection: cancelled");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "connection: connect failed, try {Attempt} of {Attempts}",
                _attempt, ConnectAttempts);
            Entry = null;  // a tunnel that never came up holds no connection of ours
            // Without credentials no server was reached, so none is ruled out.
            if (ex is UnusableServerException && creds != null)
                _unusable.Add(creds.ServerId);
            try { await _helper.DisconnectAsync(); } catch { }  // take down anything half up

            // A server picked by name that can't be used is final; retrying would only add
            // the wait.
            if (!IsPickedServerRefused(location, ex) &&
                await TryAgainAsync(_attempt, ex, cts.Token))
            {
                // The next try bumps _attempt again and keeps _unusable, so recursion stops once
                // TryAgainAsync sees the limit.
                await ConnectAttemptAsync(location);
                return;
            }

            // A cancel during the backoff makes TryAgainAsync return false; the canceller owns the
            // state then, so no failure is shown.
            if (cts.IsCancellationRequested) return;
            Error = ExplainFor(location, ex);
            Step = 0;
            _failedWith = SettingsKey();
            Phase = ConnectionPhase.Failed;
        }
    }

    /// <summary>
    /// Whether a fresh attempt is worth it, waiting a growing backoff first.
    /// </summary>
    async Task<bool> TryAgainAsync(int attempt, Exception ex, CancellationToken ct)
    {
        // With ConnectAttempts at 3, tries 1 and 2 may be followed by another; the third failure
        // is final.
        if (attempt >= ConnectAttempts || !IsWorthRetrying(ex) || !_platform.IsNetworkAvailable)
        {
            return false;
        }

        // An unusable server is skipped on the next try, so there's nothing to wait out.
        if (ex is not UnusableServerException)
        {
            // Backoff grows with the try: 2 seconds after the first, 4 after the second.
            try { await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct); }
            catch (OperationCanceledException) { return false; }
        }
        // Earlier connections may lead through a path that just failed.
        _devices.ResetConnections();
        return true;
    }

    /// <summary>
    /// Whether a server asked for by name turned out unusable; there's no other server to try.
    /// </summary>
    static bool IsPickedServerRefused(RecentLocation location, Exception ex) =>
        ex is UnusableServerException && location.Target is ConnectTarget.OnServer;

    /// <summary>
    /// The target to ask credentials for. Once a server has been found unusable, a usable one
    /// is picked from the location instead, unless a server was asked for by name.
    /// </summary>
    async Task<ConnectTarget> TargetAsync(ConnectTarget target, IReadOnlySet<string> unusable,
        CancellationToken ct)
    {
        // With nothing ruled out, the location target goes to the API as is and the server there
        // picks.
        if (unusable.Count == 0 || target is ConnectTarget.OnServer) return target;

        var protocols = _settings.ConnectProtocols;
        // Only the first 100 servers of a listing are considered.
        var servers = target switch
        {
            ConnectTarget.InCity city =>
                await _sdk.ServersAsync(city.CityId, protocols, limit: 100, ct: ct),
            ConnectTarget.InCountry country =>
                await CountryServersAsync(country.CountryId, protocols, unusable, ct),
            _ => await _sdk.AllServersAsync(protocols, limit: 100, offset: 0, ct: ct)
        };
        // NoUsableServerException is never retried, so running out of servers ends the attempts at
        // once.
        var server = PickServer(servers, unusable)
            ?? throw new NoUsableServerException(
                "DORTEVO can't use the other servers here right now. Pick another location.");
        return new ConnectTarget.OnServer(server.Id);
    }

    /// <summary>Walk a country's cities until one has a server worth trying.</summary>
    async Task<IReadOnlyList<Server>> CountryServersAsync(string countryId,
        IReadOnlyList<Protocol> protocols, IReadOnlySet<string> unusable, CancellationToken ct)
    {
        // Cities are walked in listing order; the first city with a pickable server supplies the
        // whole list. None at all yields an empty list, which PickServer turns into the throw
        // above.
        foreach (var city in await _sdk.CitiesAsync(countryId, protocols, ct))
        {
            var servers = await _sdk.ServersAsync(city.Id, protocols, limit: 100, ct: ct);
            if (PickServer(servers, unusable) != null) return servers;
        }
        return [];
    }

    /// <summary>
    /// The first server a listing offers that is available and that nothing has found unusable.
    /// </summary>
    public static Server? PickServer(IEnumerable<Server> servers, IReadOnlySet<string> unusable) =>
        servers.FirstOrDefault(s => s.IsAvailable && !unusable.Contains(s.Id));

    /// <summary>
    /// What the user sees. Past the retries, an unusable server means none of the ones tried
    /// at the location could be used.
    /// </summary>
    static string ExplainFor(RecentLocation location, Exception ex) =>
        ex is UnusableServerException && location.Target is not ConnectTarget.OnServer
            ? "DORTEVO can't use the servers it tried here. Pick another location."
            : Explain(ex);

    /// <summary>
    /// Whether another try may go better. A refused request, a missing helper or no usable
    /// server won't change on a retry; a network hiccup may.
    /// </summary>
    static bool IsWorthRetrying(Exception ex) => ex switch
    {
        HelperUnavailableException or UnauthorizedAccessException or FileNotFoundException
            or NoUsableServerException => false,
        ApiException { Status: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError } => false,
        ApiException => true,
        // HttpClient's way of saying the server didn't answer in time.
        TaskCanceledException { InnerException: TimeoutException } => true,
        OperationCanceledException => false,
        _ => true
    };

    /// <summary>Aborts a connect in progress.</summary>
    public async Task CancelAsync()
    {
        // Cancel first so the attempt in flight ends quietly, then take the tunnel down.
        _connectCts?.Cancel();
        await DisconnectAsync();
    }

    // ---- disconnect ----

    public async Task DisconnectAsync()
    {
        _recoveringExit = false;   // asked to come down: don't bring the exit back up behind it
        _recovery++;               // ...and stop a reconnect already under way
        // Held across the helper disconnect so a drop event handled meanwhile finds RecoverAsync
        // declining.
        _disconnecting = true;
        _connectCts?.Cancel();
        var ipBefore = PublicIp?.Ip;
        try { await _helper.DisconnectAsync(); }
        catch (Exception e) { _log.LogWarning(e, "connection: disconnect failed"); }

        // The phase changes before the flag clears, so a later drop event doesn't find Connected.
        Phase = ConnectionPhase.Disconnected;
        _disconnecting = false;
        Entry = null;  // back where there's no connection, also on a failed disconnect
        Exit = null;
        ConnectedSince = null;
        Step = 0;
        DeleteActive();
        // No connection id and no noTraffic: this watch only refreshes the IP and mirrors, and
        // never confirms or tears down.
        _tunnelCheck = AfterTunnelChangeAsync(null, ipBefore);
    }

    // ---- multihop ----

    /// <summary>
    /// Adds a location as the exit. A failure leaves the existing connection up; a server that
    /// turns out unusable is skipped on the next try.
    /// </summary>
    public Task AddHopAsync(RecentLocation location)
    {
        _hopAttempt = 0;
        _unusableExits.Clear();
        return AddHopAttemptAsync(location, _recovery);
    }

    async Task AddHopAttemptAsync(RecentLocation location, int generation)
    {
        // Adds only on a live connection that is still the one this hop was asked for.
        if (Phase != ConnectionPhase.Connected || Entry == null || generation != _recovery) return;
        _hopAttempt++;
        _exitLocation = location;
        IsChangingHop = true;
        Error = null;
        var ipBefore = PublicIp?.Ip;
        Credentials? creds = null;
        try
        {
            // Hop work isn't tied to the connect token; whether it is still wanted is checked
            // through the generation instead.
            var target = await TargetAsync(location.Target, _unusableExits, CancellationToken.None);
            creds = await CredentialsAsync(target, _settings.ConnectProtocols, CancellationToken.None);
            var exit = await DescribeAsync(creds);

            // Someone connected, disconnected or recovered meanwhile: this exit isn't wanted.
            if (generation != _recovery) return;
            if (Phase != ConnectionPhase.Connected)
            {
                // it came down while that did
                KeepExitForRecovery(location);
                return;
            }

            await _helper.AddHopAsync(Hop(creds), _settings.DnsServers, CancellationToken.None);

            // The tunnel can still drop, or the plan change, while the helper adds the hop.
            // Take it down again then, and keep it for the recovery if the tunnel dropped.
            if (generation != _recovery || Phase != ConnectionPhase.Connected)
            {
                try { await _helper.RemoveHopAsync(); }
                catch (Exception e)
                {
                    _log.LogWarning(e, "connection: removing an exit no longer wanted failed");
                }
                // Kept for recovery only when the generation still matches, i.e. the tunnel
                // dropped, not when someone connected or disconnected.
                if (generation == _recovery) KeepExitForRecovery(location);
                return;
            }
            Exit = exit;
            await SaveActiveAsync();
            _tunnelCheck = AfterTunnelChangeAsync(creds.ConnectionId, ipBefore,
                NoTrafficThroughExitAsync);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "connection: adding a hop failed, try {Attempt} of {Attempts}",
                _hopAttempt, ConnectAttempts);
            if (ex is UnusableServerException && creds != null)
                _unusableExits.Add(creds.ServerId);

            // Only while the connection under it is still up and wanted.
            if (Phase == ConnectionPhase.Connected && generation == _recovery &&
                !IsPickedServerRefused(location, ex) &&
                await TryAgainAsync(_hopAttempt, ex, CancellationToken.None))
            {
                await AddHopAttemptAsync(location, generation);
                return;
            }

            // The connection under it stays up; only the exit failed.
            Error = ExplainFor(location, ex);
        }
        finally { IsChangingHop = false; }
    }

    public async Task RemoveHopAsync()
    {
        if (Exit == null) return;
        IsChangingHop = true;
        var ipBefore = PublicIp?.Ip;
        try
        {
            await _helper.RemoveHopAsync();
            // Exit is cleared only after the helper removed the hop; on failure it stays set,
            // which NoTrafficThroughExitAsync reads as a failed removal.
            Exit = null;
            await SaveActiveAsync();
            // No noTraffic callback: falling back to one hop isn't watched for a dead tunnel.
            _tunnelCheck = AfterTunnelChangeAsync(null, ipBefore);
        }
        catch (Exception e)
        {
            _log.LogError(e, "connection: removing the hop failed");
            Error = Explain(e);
        }
        finally { IsChangingHop = false; }
    }

    // ---- recovery ----

    /// <summary>Retries the current target in place. The page's answer when it says nothing works.</summary>
    public Task ReconnectAsync()
    {
        var location = _location;
        return location == null ? Task.CompletedTask : ConnectAsync(location);
    }

    // ---- ip ----

    public Task RefreshIpAsync() => RefreshIpAsync(expectFailures: false);

    /// <returns>Whether the lookup got through, so the change watcher can tell the two apart.</returns>
    async Task<bool> RefreshIpAsync(bool expectFailures, TimeSpan? timeout = null)
    {
        if (_devices.Current == null) return false;

        // No timeout means the lookup waits as long as the API call does.
        using var limit = timeout is { } t ? new CancellationTokenSource(t) : null;
        try
        {
            PublicIp = await _sdk.IpAsync(limit?.Token ?? CancellationToken.None);
            // A lookup while nothing is connected is the home address.
            if (Phase is ConnectionPhase.Disconnected or ConnectionPhase.Failed)
                HomeIp = PublicIp;
            return true;
        }
        catch (Exception e)
        {
            // Right after a tunnel change the lookup is expected to fail for a while, so
            // that isn't worth a warning.
            if (expectFailures)
                _log.LogInformation("connection: ip lookup not ready yet: {Error}", e.Message);
            else
                _log.LogWarning("connection: ip lookup failed: {Error}", e.Message);
            return false;
        }
    }

    // ---- shared ----

    /// <summary>
    /// A brand-new device's access may still be being set up at the first connect, so that
    /// refusal is waited out for a while rather than shown.
    /// </summary>
    async Task<Credentials> CredentialsAsync(ConnectTarget target,
        IReadOnlyList<Protocol> protocols, CancellationToken ct)
    {
        // The deadline is fixed at the first call. Polling every 3 seconds gives about ten tries
        // in 30 seconds; a refusal past the deadline propagates.
        var deadline = DateTimeOffset.UtcNow + EnrolmentWait;
        while (true)
        {
            try { return await _sdk.CredentialsAsync(target, protocols, ct); }
            catch (ApiException e)
                when (e.Code == "deviceNotEnrolled" && DateTimeOffset.UtcNow < deadline)
            {
                _log.LogInformation("connection: device access is still being set up; waiting");
                // A cancel during the wait throws OperationCanceledException out of the loop.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
    }

    static HopRequest Hop(Credentials creds)
    {
        // The throw goes to the connect failure path, where it is counted as worth retrying.
        var protocol = Protocols.Parse(creds.Protocol)
            ?? throw new InvalidOperationException($"Unsupported protocol {creds.Protocol}");
        return new HopRequest(protocol, creds.ServerId, creds.ConnectionHandshake);
    }

    async Task<HopInfo> DescribeAsync(Credentials creds)
    {
        var server = creds.Server;
        // Unlike Hop, an unparseable protocol doesn't throw here; the enum's default value is
        // shown instead.
        var protocol = Protocols.Parse(creds.Protocol).GetValueOrDefault();

        // The cached countries name the server's country before the details come in.
        var country = "";
        var code = "";
        var city = "";
        if (_locations.CachedCountries
                is IReadOnlyList<Country> countries
            && countries.FirstOrDefault(c => c.Id == server.CountryId) is { } cached)
        {
            country = cached.Name;
            code = cached.Code;
        }

        // The detail call says where the server actually is, city included. Best-effort: the
        // connection is up either way.
        try
        {
            var detail = await _sdk.ServerAsync(creds.ServerId);
            // Where the details name a country or city they win over the cache; a null keeps the
            // cached value.
            country = detail.Country?.Name ?? country;
            code = detail.Country?.Code ?? code;
            city = detail.City?.Name ?? city;
        }
        catch (Exception e)
        {
            _log.LogInformation("connection: server details failed: {Error}", e.Message);
        }

        return new HopInfo(
            ServerId: creds.ServerId,
            ServerName: server.Name,
            Protocol: protocol,
            CountryName: country,
            CountryCode: code,
            CityName: city,
            Load: server.Load,
            Latitude: server.Latitude,
            Longitude: server.Longitude
        );
    }

    /// Keeps the exit's location around to hop back onto once the tunnel is up again, and keeps
    /// the page saying a connection is on the way rather than that there isn't one.
    void KeepExitForRecovery(RecentLocation exit)
    {
        _exitLocation = exit;
        _recoveringExit = true;
    }

    // ---- active connection file ----

    void DeleteActive()
    {
        try { _active.Delete(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("connection: couldn't forget the connection: {Error}", e.Message);
        }
    }

    async Task SaveActiveAsync()
    {
        // Nothing is written without an entry, a start time and a location; any earlier file stays
        // as it was.
        if (Entry is not { } entry || ConnectedSince is not { } since || _location is not { } location)
            return;
        try
        {
            await _active.SaveAsync(
                new ActiveConnection(entry, Exit, since, location, Exit != null ? _exitLocation : null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("connection: couldn't save the connection: {Error}", e.Message);
        }
    }

    // ---- traffic checks after the tunnel changes ----

    /// Watches the public IP after the tunnel changes until a lookup gets through. A tunnel that
    /// is connected but passes nothing for long enough is handed to noTraffic.
    async Task AfterTunnelChangeAsync(string? connectionId, string? ipBefore,
        Func<Task>? noTraffic = null)
    {
        // The increment makes any watcher for an earlier change stale; each one checks this number
        // before acting.
        var change = ++_tunnelChange;
        IsCheckingIp = true;
        // Connections made before the change may lead nowhere now.
        _devices.ResetConnections();
        var started = DateTimeOffset.UtcNow;

        // Once the lookups have taken a while, the mirrors are checked alongside. That check
        // is stopped when this change is superseded or the tunnel turns out dead.
        var probeStop = new CancellationTokenSource();
        Task? probe = null;

        bool reached = false;
        bool dead = false;
        try
        {
            // Each round waits 1 second plus up to LookupTimeout for the lookup, so the 30-second
            // window holds fewer than 30 polls.
            while (DateTimeOffset.UtcNow - started < NoTrafficAfter && change == _tunnelChange)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                var elapsed = DateTimeOffset.UtcNow - started;

                // A lookup that gets through ends the wait once the IP has changed, or after a
                // few seconds in any case.
                if (await RefreshIpAsync(expectFailures: true, timeout: LookupTimeout))
                {
                    reached = true;
                    // reached stays true once any lookup gets through. With an unchanged IP the
                    // wait goes on until past 4 seconds: a lookup at 2s that returns the old IP
                    // keeps polling, and one at 5s ends it.
                    if (PublicIp?.Ip != ipBefore || elapsed > TimeSpan.FromSeconds(4)) break;
                }
                // The mirror check starts at most once, after 4 seconds without an early exit.
                if (probe == null && elapsed > TimeSpan.FromSeconds(4))
                    probe = _devices.ReevaluateMirrorsAsync(probeStop.Token);
            }

            // The connection established fine but nothing gets through.
            dead = !reached && noTraffic != null && change == _tunnelChange &&
                   Phase == ConnectionPhase.Connected && _platform.IsNetworkAvailable &&
                   _devices.Current != null;
        }
        finally
        {
            // A dead tunnel keeps "Checking..." showing until noTraffic has run. Only the newest
            // change clears the flag, so a superseded watcher never clears a newer one's.
            if (change == _tunnelChange && !dead) IsCheckingIp = false;
        }

        if (change != _tunnelChange)
        {
            // Superseded: the newer change's watcher runs its own mirror check.
            probeStop.Cancel();
        }
        else
        {
            if (dead)
            {
                probeStop.Cancel();
                await noTraffic!();
                // noTraffic may itself start a newer change, whose watcher then owns the flag.
                if (change == _tunnelChange) IsCheckingIp = false;
                return;
            }

            // No mirror check ran during the wait; run one now.
            if (probe == null)
                await _devices.ReevaluateMirrorsAsync();
        }

        // Only a connection that carried traffic is confirmed.
        if (connectionId != null && reached)
        {
            // Confirmed whenever a lookup got through, even if the IP never changed.
            try { await _sdk.ConfirmConnectionAsync(connectionId); }
            catch (Exception e)
            {
                _log.LogInformation("connection: confirming failed: {Error}", e.Message);
            }
        }
    }

    /// <summary>
    /// Nothing gets through the first hop: take the tunnel down and connect again - onto
    /// another server where the location has others - until the tries run out, then fail
    /// with words that say so.
    /// </summary>
    async Task NoTrafficAsync()
    {
        var generation = _recovery;  // someone connecting again is deciding this one's fate
        _log.LogWarning("connection: nothing gets through {Server}, try {Attempt} of {Attempts}",
            Entry?.ServerName, _attempt, ConnectAttempts);
        var ipBefore = PublicIp?.Ip;
        // The dead server is ruled out, so the retry lands on another where the location has one.
        if (Entry is { } dead) _unusable.Add(dead.ServerId);
        // _attempt is the count from the connect that built this tunnel, so retries here share the
        // limit of 3 with connect failures.
        var again = _location is { } l && _attempt < ConnectAttempts
            && _platform.IsNetworkAvailable;

        if (again)
        {
            // Set before the helper disconnects, so the tunnel_down that disconnect raises doesn't
            // find the phase Connected and start a recovery of its own.
            Phase = ConnectionPhase.Reconnecting;
        }
        else
        {
            Error = _location?.Target is ConnectTarget.OnServer
                ? "This server connected but passed no traffic. Pick another server."
                : "The servers DORTEVO tried connected but passed no traffic. Try again, or pick another location.";
            _failedWith = SettingsKey();
            Phase = ConnectionPhase.Failed;
        }

        try { await _helper.DisconnectAsync(); }
        catch (Exception e) { _log.LogWarning(e, "connection: disconnect failed"); }
        // Connections through the dead tunnel lead nowhere.
        _devices.ResetConnections();

        Entry = null;  // nothing is connected while this sits waiting, on a retry or for good
        Exit = null;
        ConnectedSince = null;
        DeleteActive();  // a dead tunnel's file is what offers a start-up restore

        if (again && _location is { } location)
        {
            // Only the first retry notifies; later ones stay silent.
            if (_attempt == 1)
                _notifier.Notify("Server not responding", location.Target is ConnectTarget.OnServer
                    ? "DORTEVO is trying it again."
                    : "DORTEVO is trying another server.");
            // A cancel or new connect replaces _connectCts, which the check after the delay
            // detects.
            var current = _connectCts;
            await Task.Delay(TimeSpan.FromSeconds(1));
            // A cancel, a disconnect or another connect during the wait decides instead.
            if (ReferenceEquals(current, _connectCts) && generation == _recovery &&
                Phase == ConnectionPhase.Reconnecting)
                await ConnectAttemptAsync(location);
        }
        else
        {
            // Watches the IP back to home, with no dead-tunnel handling.
            _tunnelCheck = AfterTunnelChangeAsync(null, ipBefore);
        }
    }

    /// <summary>
    /// Nothing gets through the exit: drop it and add it again - onto another server where the
    /// location has others - until the tries run out; then traffic leaves through the first
    /// server and the page says so.
    /// </summary>
    async Task NoTrafficThroughExitAsync()
    {
        var generation = _recovery;
        _log.LogWarning("connection: nothing gets through the exit {Server}, try {Attempt} of {Attempts}",
            Exit?.ServerName, _hopAttempt, ConnectAttempts);
        // The dead exit is ruled out, so the retry lands on another where the location has one.
        if (Exit is { } dead) _unusableExits.Add(dead.ServerId);
        // A failed removal leaves Exit set, which stops the retries below.
        await RemoveHopAsync();

        // A removal that failed keeps its own error, and a tunnel that went down or a change of
        // plan meanwhile is for whoever caused it to report; each ends the retries.
        if (Exit != null || Phase != ConnectionPhase.Connected || generation != _recovery) return;
        if (_exitLocation is { } location && _hopAttempt < ConnectAttempts && _platform.IsNetworkAvailable)
        {
            // Called directly, not through AddHopAsync, so _hopAttempt and _unusableExits carry
            // on.
            await AddHopAttemptAsync(location, generation);
        }
        else
        {
            Error = "The exit servers DORTEVO tried connected but passed no traffic, " +
                "so traffic leaves through your first server again. Pick another exit.";
            _notifier.Notify("Exit server not responding", "Traffic leaves through your first server again.");
        }
    }

    // ---- tunnel + network events ----

    async Task OnTunnelEventAsync(string ev, string message)
    {
        _log.LogWarning("connection: helper event {Event}: {Message}", ev, message);
        if (ev == "service_stopping")
        {
            // Only a live tunnel is marked; the flag lets the drop that follows be recovered even
            // though the phase no longer reads Connected.
            if (Phase == ConnectionPhase.Connected)
            {
                _serviceStopping = true;
                Phase = ConnectionPhase.Reconnecting;
            }
            return;
        }
        if (ev == "hop_lost")
        {
            // The tunnel stayed up but the exit didn't: traffic leaves through the entry again.
            Exit = null;
            await SaveActiveAsync();
            _notifier.Notify("Exit server lost", "Traffic now leaves through your first server.");
        }
        else if (ev is "tunnel_down" or "helper_lost")
        {
            // After the service said it was stopping, the phase already reads Reconnecting;
            // the drop that follows is still recovered.
            if (Phase == ConnectionPhase.Connected || _serviceStopping)
            {
                // Without a network, recovery waits for it to come back.
                if (!_platform.IsNetworkAvailable) Phase = ConnectionPhase.Offline;
                else await RecoverAsync();
            }
        }
    }

    async Task OnNetworkChangedAsync(bool available)
    {
        // A reconnect in progress also goes Offline; the network coming back starts a fresh
        // recovery.
        if (!available && Phase is ConnectionPhase.Connected or ConnectionPhase.Reconnecting)
            Phase = ConnectionPhase.Offline;
        else if (available && Phase == ConnectionPhase.Offline)
            await RecoverAsync();
    }

    /// <summary>
    /// Brings the tunnel back where it was after a drop, unless someone is disconnecting.
    /// </summary>
    Task RecoverAsync()
    {
        // Cleared whether or not a recovery starts, so a later drop isn't taken for the service's.
        _serviceStopping = false;
        return !_disconnecting && _location is { } location
            ? RecoverAsync(location, ExitLocation, announce: true)
            : Task.CompletedTask;
    }

    /// <summary>Reconnects to the location, then adds the exit back on top.</summary>
    async Task RecoverAsync(RecentLocation location, RecentLocation? exit, bool announce)
    {
        // Any hop or reconnect started under an older generation sees itself as stale from here.
        var recovery = ++_recovery;
        _recoveringExit = exit != null;
        try
        {
            if (announce)
                _notifier.Notify("Connection dropped", "DORTEVO is reconnecting you.");
            Phase = ConnectionPhase.Reconnecting;
            _devices.ResetConnections();  // don't steer back through connections that just failed

            // Let the API past the dead tunnel while it's rebuilt.
            await BypassDeadTunnelAsync();
            // ConnectTriesAsync, not ConnectAsync, so this recovery's generation and
            // _recoveringExit stay as set above.
            try { await ConnectTriesAsync(location); }
            finally
            {
                // The bypass only holds for this rebuild.
                _devices.ApiUsesKnownAddresses = false;
            }

            // Someone connected, disconnected or recovered again while this ran.
            if (recovery != _recovery) return;

            if (Phase is ConnectionPhase.Connected && exit != null)
            {
                // Let the new tunnel's traffic check finish first: it may still tear the
                // tunnel down, and a hop added under it would go with it.
                while (_tunnelCheck is { IsCompleted: false } check) await check;
                if (recovery != _recovery) return;
                if (Phase == ConnectionPhase.Connected && Exit == null)
                {
                    // Starts a fresh hop count and unusable set for the exit.
                    await AddHopAsync(exit);
                    // Nothing else says the exit didn't come back.
                    if (recovery == _recovery && Phase == ConnectionPhase.Connected && Exit == null)
                        _notifier.Notify("Exit server not restored",
                            "Traffic leaves through your first server.");
                }
            }
            else if (Phase == ConnectionPhase.Failed)
            {
                // Without a network, the network coming back retries.
                if (!_platform.IsNetworkAvailable) Phase = ConnectionPhase.Offline;
                else _notifier.Notify("Couldn't reconnect", Error ?? "Try another location.");
            }
        }
        finally
        {
            // After Failed or Offline the exit is kept, so ExitLocation still names it and the
            // network coming back brings both up.
            if (recovery == _recovery && Phase is not (ConnectionPhase.Failed or ConnectionPhase.Offline))
                _recoveringExit = false;
        }
    }

    /// <summary>
    /// Routes the API's own addresses around the current tunnel, so its calls get through
    /// while that tunnel is dead and being rebuilt.
    /// </summary>
    async Task BypassDeadTunnelAsync()
    {
        var ips = _devices.ApiAddresses();
        // With no known API addresses nothing is bypassed.
        if (ips.Count == 0) return;
        try
        {
            // The bypass request gets 5 seconds before recovery carries on without it.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _helper.BypassAsync(
                [.. ips.Select(a => a.ToString())], limit.Token);
            // Set only when the helper accepted the bypass; RecoverAsync clears it whatever
            // happened.
            _devices.ApiUsesKnownAddresses = true;
        }
        catch (Exception e)
        {
            // Recovery goes on without it.
            _log.LogInformation("connection: no way around the dropped tunnel for the API: {Error}", e.Message);
        }
    }

    /// <summary>Turns a failure into words a customer sees; no stack traces, no jargon.</summary>
    public static string Explain(Exception ex) => ex switch
    {
        ApiException { Code: "deviceNotEnrolled" } =>
            "Your device is still being set up on the network. Try again in a minute.",
        ApiException { Code: "notFound" } =>
            "No server here speaks the protocols you picked. Try another location, or turn on more protocols.",
        ApiException { Code: "serverInactive" } =>
            "This server can't take connections right now. Pick another one.",
        ApiException { Code: "tooManyRequests" } =>
            "Too many connection attempts. Wait a minute and try again.",
        ApiException { Code: "bannedDevice" } =>
            "This device can't connect. Contact support.",
        ApiException { Code: "appInactive" } =>
            "DORTEVO can't connect right now. Try again later.",
        ApiException { Status: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } =>
            "DORTEVO's servers didn't answer. Check your connection and try again.",
        ApiException =>
            "DORTEVO couldn't reach its servers. Check your connection and try again.",
        HelperUnavailableException or UnauthorizedAccessException => ex.Message,
        HttpRequestException or TaskCanceledException =>
            "DORTEVO couldn't reach its servers. Check your connection and try again.",
        UnusableServerException =>
            "This server's setup isn't supported. Pick another server.",
        NoUsableServerException => ex.Message,  // already in the user's words
        OperationCanceledException => "DORTEVO needs permission to set up the tunnel.",
        _ => "The tunnel couldn't be set up: " + ex.Message
    };
}
