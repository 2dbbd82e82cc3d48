/*
 * Holds the home screen's view model and the row items of the location and protocol lists.
 * CountryItem, ServerItem and CityItem wrap model objects and build commands that pass the item
 * itself to a delegate supplied by their owner. HomeViewModel listens to PropertyChanged on the
 * connection, settings and plus services, and any change from them runs Refresh. Refresh updates
 * the connect steps and then raises a change for every property, so the computed properties are
 * re-read. A one-second timer separately refreshes Elapsed until Dispose stops it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;

namespace DORTEVO.Core.ViewModels;

/// <summary>
/// A country in the locations list.
/// </summary>
public sealed class CountryItem : ObservableObject
{
    /// <summary>
    /// OpenCommand passes this item to the open delegate, so one handler can serve every row.
    /// Subtitle and IsDisabled are fixed here and never change afterwards.
    /// </summary>
    public CountryItem(Country country, string subtitle, bool disabled, Func<CountryItem, Task> open)
    {
        Country = country;
        Subtitle = subtitle;
        IsDisabled = disabled;
        OpenCommand = new AsyncRelayCommand(() => open(this));
    }

    public Country Country { get; }
    public string Name => Country.Name;
    public string Code => Country.Code;

    public string Subtitle { get; }

    public bool IsLocked => Country.IsLocked;

    public bool IsDisabled { get; }

    public IAsyncRelayCommand OpenCommand { get; }

    /// <summary>
    /// A locked country's text names the plan in place of its subtitle.
    /// </summary>
    public override string ToString() => IsLocked ? $"{Name}, DORTEVO Plus" : $"{Name}, {Subtitle}";
}

/// <summary>One server inside a city.</summary>
public sealed class ServerItem
{
    /// <summary>
    /// ConnectCommand passes this item to the connect delegate, the same way CountryItem does.
    /// </summary>
    public ServerItem(Server server, string cityName, Func<ServerItem, Task> connect)
    {
        Server = server;
        CityName = cityName;
        ConnectCommand = new AsyncRelayCommand(() => connect(this));
    }

    public Server Server { get; }
    public string Name => Server.Name;
    public string CityName { get; }

    /// <summary>The protocol's display name, or what the node reports.</summary>
    public string? Protocol => (Server.ParsedProtocol is { } p ? Protocols.DisplayName(p) : null) ?? Server.Protocol;

    /// <summary>
    /// LoadLabel and LoadLevel both come from Format.Load on the same Server.Load, so the label and
    /// the level always agree.
    /// </summary>
    public string LoadLabel => Format.Load(Server.Load).Label;
    public int LoadLevel => Format.Load(Server.Load).Level;
    /// <summary>
    /// A null Protocol interpolates as an empty string, which leaves the text starting with " · ".
    /// </summary>
    public string Subtitle => $"{Protocol} · {LoadLabel}";

    public IAsyncRelayCommand ConnectCommand { get; }

    public override string ToString() => $"{Name}, {Protocol}, {LoadLabel}";
}

/// <summary>A city, expandable into its servers.</summary>
public sealed partial class CityItem : ObservableObject
{
    /// <summary>
    /// Neither command changes IsExpanded, IsLoading or Servers here; the expand and openAll
    /// delegates own that state.
    /// </summary>
    public CityItem(City city, Func<CityItem, Task> expand, Func<CityItem, Task> openAll)
    {
        City = city;
        ToggleCommand = new AsyncRelayCommand(() => expand(this));
        ShowAllCommand = new AsyncRelayCommand(() => openAll(this));
    }

    public City City { get; }
    public string Name => City.Name;

    /// <summary>
    /// This counts ServersAvailable, not the rows loaded into Servers.
    /// </summary>
    public string Subtitle => Format.Servers(City.ServersAvailable);

    public ObservableCollection<ServerItem> Servers { get; } = new();

    /// <summary>
    /// The toolkit's source generator turns these fields into the IsExpanded and IsLoading
    /// properties, which raise change notifications.
    /// </summary>
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isLoading;

    /// <summary>The footer that opens every server in the city.</summary>
    public string ShowAllText => $"Show all {City.ServersAvailable} servers";

    /// <summary>
    /// The result is false until at least one server is loaded, which keeps the footer hidden on a
    /// collapsed city. With 12 available and 5 loaded it is true; with 5 available and 5 loaded it
    /// is false.
    /// </summary>
    public bool HasMore => City.ServersAvailable > Servers.Count && Servers.Count > 0;

    public IAsyncRelayCommand ToggleCommand { get; }
    public IAsyncRelayCommand ShowAllCommand { get; }

    /// <summary>
    /// Filling Servers raises no notification for HasMore, so this must be called after the
    /// collection changes or the footer keeps its old state.
    /// </summary>
    internal void Changed() => OnPropertyChanged(nameof(HasMore));

    public override string ToString() => $"{Name}, {Subtitle}";
}

/// <summary>One VPN protocol, with its switch.</summary>
public sealed partial class ProtocolOption : ObservableObject
{
    private readonly Action<ProtocolOption> _toggled;

    public ProtocolOption(Protocol protocol, bool enabled, Action<ProtocolOption> toggled)
    {
        _toggled = toggled;
        Protocol = protocol;
        // This assigns the backing field and bypasses the generated setter, so building an option
        // does not invoke the toggled callback.
        _isEnabled = enabled;
    }

    public Protocol Protocol { get; }
    public string Name => Protocols.DisplayName(Protocol);
    public string Description => Protocols.Description(Protocol);

    [ObservableProperty] private bool _isEnabled;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so each real flip
    /// reports this option to its owner once.
    /// </summary>
    partial void OnIsEnabledChanged(bool value) => _toggled(this);

    public override string ToString() => Name;
}

/// <summary>
/// The home screen: connection state, the chosen location and the hops.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject, IDisposable
{
    private readonly ShellViewModel _shell;
    private readonly ConnectionService _connection;
    private readonly SettingsService _settings;
    private readonly PlusService _plus;
    private readonly Timer _tick;

    /// <summary>The progression shown while connecting.</summary>
    public ConnectStep[] Steps { get; } =
    {
        new("Finding a node", "Picking the least loaded server"),
        new("Creating a DORTEVO session", "Registering with the node on Sentinel"),
        new("Securing the tunnel", "Encrypting all traffic"),
    };

    public HomeViewModel(ShellViewModel shell, ConnectionService connection, SettingsService settings,
        PlusService plus, IPlatform platform)
    {
        _shell = shell;
        _connection = connection;
        _settings = settings;
        _plus = plus;

        _connection.PropertyChanged += OnServiceChanged;
        _settings.PropertyChanged += OnServiceChanged;
        _plus.PropertyChanged += OnServiceChanged;

        // The timer fires on a thread-pool thread every 1000 ms, starting after 1000 ms. The
        // change notification goes through platform.Post instead of being raised on that thread.
        _tick = new Timer(_ => platform.Post(() => OnPropertyChanged(nameof(Elapsed))), null, 1000, 1000);

        // This runs once so the steps and bindings are correct before any service raises a change.
        Refresh();
    }

    /// <summary>Stops the tick, which otherwise outlives the program's services.</summary>
    public void Dispose() => _tick.Dispose();

    public ConnectionService Connection => _connection;
    public string Error => _connection.Error;

    public ConnectionPhase Phase => _connection.Phase;
    public bool IsProtected => Phase == ConnectionPhase.Connected;
    public bool IsConnecting => Phase is ConnectionPhase.Connecting or ConnectionPhase.Reconnecting;
    public bool IsOff => Phase == ConnectionPhase.Disconnected;
    public bool IsFailed => Phase == ConnectionPhase.Failed;
    public bool IsOffline => Phase == ConnectionPhase.Offline;
    /// <summary>
    /// Connecting is allowed in every phase where no tunnel is up or coming up.
    /// </summary>
    public bool CanConnect => IsOff || IsFailed || IsOffline;
    public bool IsPlus => _plus.IsPlus;
    public bool IsMultihop => _connection.IsMultihop;

    public string Title => Phase switch
    {
        ConnectionPhase.Connected => "Protected",
        ConnectionPhase.Connecting => "Connecting…",
        ConnectionPhase.Reconnecting => "Reconnecting…",
        ConnectionPhase.Failed => "Couldn’t connect",
        ConnectionPhase.Offline => "No internet",
        _ => "Not protected",
    };

    /// <summary>
    /// While a hop change is pending, the text depends on Exit: with no exit it already speaks of
    /// the exit IP, and with one it shows the plain IP check. Otherwise the order is: the IP check
    /// in progress, then the multihop exit IP, then the public IP, then a generic line.
    /// </summary>
    public string Subtitle => Phase switch
    {
        ConnectionPhase.Connected => _connection.IsChangingHop
            ? Exit is null ? "Multihop · Checking your exit IP…" : "Checking your IP address…"
            : _connection.IsCheckingIp
                ? IsMultihop ? "Multihop · Checking your exit IP…" : "Checking your IP address…"
                : IsMultihop && _connection.PublicIp is { } exit
                    ? $"Multihop · Exit IP {exit.Ip} · {Format.Place(exit)}"
                    : _connection.PublicIp is { } ip
                        ? $"IP {ip.Ip} · {Format.Place(ip)}"
                        : "Your traffic is encrypted",
        ConnectionPhase.Connecting or ConnectionPhase.Reconnecting =>
            Entry?.Place ?? Location.Label,
        ConnectionPhase.Failed => Error ?? "Try again, or pick another location.",
        ConnectionPhase.Offline => "DORTEVO reconnects as soon as your network is back.",
        _ => _connection.HomeIp is { } home ? $"Your IP {home.Ip} is visible · {Format.Place(home)}" : "Your IP address is visible",
    };

    public string Elapsed
    {
        get
        {
            // The text is empty unless the tunnel is connected and has a start time. The timer
            // re-reads this property every second, so the duration counts up.
            if (_connection.ConnectedSince is not { } since || !IsProtected)
            {
                return "";
            }

            return Format.Duration(DateTimeOffset.Now - since);
        }
    }

    public RecentLocation Location
    {
        get
        {
            // The first value that is not null wins: the current target, then the most recent
            // location, then a placeholder with no country or server.
            var location = _connection.Target
                        ?? _settings.Data.Recent.FirstOrDefault()
                        ?? new RecentLocation("Fastest location", null, null, null, null);

            // Only the protocols you chose. A tunnel that's up or coming up keeps the
            // server and protocol it's using.
            if (location.ServerProtocol is { } protocol
                && !_settings.ConnectProtocols.Contains(protocol) && !IsProtected && !IsConnecting)
            {
                // Suppose a saved server uses a protocol that was since turned off in settings. It
                // becomes a location with no server, which LocationSubtitle shows as "Fastest
                // server". The with-expression makes a copy, so the stored recent entry is left as
                // it is.
                return location with { ServerId = null, ServerProtocol = null };
            }

            return location;
        }
    }

    /// <summary>
    /// What the app settled on. A server you didn't choose changes the name and the flag,
    /// because it isn't where you asked to go.
    /// </summary>
    public string LocationTitle => IsProtected || IsConnecting ? Entry?.Place ?? Location.Label : Location.Label;
    public string LocationSubtitle
    {
        get
        {
            // Once a hop is known during connecting or while protected, the actual server and
            // protocol replace the requested ones.
            if ((IsProtected || IsConnecting) && Entry is { } entry)
            {
                return $"{entry.ServerName} · {Protocols.DisplayName(entry.Protocol)}";
            }

            var supported = Format.ProtocolList(_settings.ConnectProtocols);

            if (Location.ServerId is null)
            {
                return $"Fastest server · {supported}";
            }

            var protocol = Location.ServerProtocol is { } p ? Protocols.DisplayName(p) : null;
            // For a chosen server with no parsed protocol, the subtitle lists every enabled
            // protocol instead.
            return $"Server · {protocol ?? supported}";
        }
    }
    /// <summary>
    /// Unlike LocationTitle, this prefers Entry whenever it is set, in any phase.
    /// </summary>
    public string LocationFlag => Entry?.CountryCode ?? Location.CountryCode;

    /// <summary>The server you're going through.</summary>
    public HopInfo? Entry => _connection.Entry;

    /// <summary>The exit server, when traffic leaves through a second hop.</summary>
    public HopInfo? Exit => _connection.Exit;

    public string EntryPlace => Entry?.Place ?? "";
    public string EntryServer => Entry?.ServerName ?? "";
    public string ExitPlace => Exit?.Place ?? "";
    public string ExitServer => Exit?.ServerName ?? "";

    public string EntryLoad => Entry is { } e ? Format.Load(e.Load).Label : "";
    public int EntryLoadLevel => Entry is { } e ? Format.Load(e.Load).Level : 0;
    public string ExitLoad => Exit is { } e ? Format.Load(e.Load).Label : "";
    public int ExitLoadLevel => Exit is { } e ? Format.Load(e.Load).Level : 0;

    /// <summary>
    /// The pattern fails both for null and for an empty place, and in either case the label is just
    /// "You".
    /// </summary>
    public string HomePlace => Format.Place(_connection.HomeIp) is { Length: > 0 } place ? $"You · {place}" : "You";

    /// <summary>One hop only, and not while another hop is being swapped in.</summary>
    public bool CanAddHop => IsProtected && !IsMultihop && !_connection.IsChangingHop;
    public bool IsChangingHop => _connection.IsChangingHop;
    public string MultihopNote => Entry is { } entry && Exit is { } exit
        ? $"Two hops is the maximum. Traffic enters in {entry.CountryName} and leaves from {exit.CountryName}."
        : "";

    public string FooterNote => IsPlus ? "DORTEVO Plus" : "Free plan";

    /// <summary>Where you are and where the tunnel begins, on the map.</summary>
    public IReadOnlyList<MapPin> Pins
    {
        get
        {
            // The home pin is passed false and the hop pins true. A hop at exactly 0,0 is treated
            // as having no position and gets no pin.
            var pins = new List<MapPin>();

            if (_connection.HomeIp?.Information is { Latitude: { } lat, Longitude: { } lon })
            {
                pins.Add(new MapPin(lat, lon, HomePlace, false));
            }

            if (Entry is { } entry && (entry.Latitude != 0 || entry.Longitude != 0))
            {
                pins.Add(new MapPin(entry.Latitude, entry.Longitude,
                    IsMultihop ? $"Entry {entry.CityName}" : entry.CityName, true));
            }

            if (Exit is { } exit && (exit.Latitude != 0 || exit.Longitude != 0))
            {
                pins.Add(new MapPin(exit.Latitude, exit.Longitude, $"Exit {exit.CityName}", true));
            }

            return pins;
        }
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        // Failed, Offline and Disconnected all start a new connection to the current
        // Location.
        if (IsProtected)
        {
            await _connection.DisconnectAsync();
        }
        else if (IsConnecting)
        {
            await _connection.CancelAsync();
        }
        else
        {
            await _shell.ConnectAsync(Location);
        }
    }

    [RelayCommand]
    private Task CancelAsync() => _connection.CancelAsync();

    [RelayCommand]
    private Task RetryAsync() => _shell.ConnectAsync(Location);

    [RelayCommand]
    private void Change() => _shell.ShowLocations(false);

    /// <summary>Two-hop routing.</summary>
    [RelayCommand]
    private void AddHop()
    {
        // Without Plus, the Plus screen opens instead of the location picker.
        if (!IsPlus)
        {
            _shell.ShowPlus();
            return;
        }

        _shell.ShowLocations(true);
    }

    [RelayCommand]
    private Task RemoveHopAsync() => _connection.RemoveHopAsync();

    /// <summary>
    /// This ignores the property name, so any change on any of the three services causes a full
    /// Refresh.
    /// </summary>
    private void OnServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var phase = _connection.Phase;
        var step = _connection.Step;
        for (var i = 0; i < Steps.Length; i++)
        {
            // Step is 1-based. At step 2 the first row is Done, the second Active and the third
            // Pending. Outside Connecting and Reconnecting every row is Pending, whatever Step
            // holds.
            Steps[i].State = phase is ConnectionPhase.Connecting or ConnectionPhase.Reconnecting
                ? i + 1 < step ? StepState.Done : i + 1 == step ? StepState.Active : StepState.Pending
                : StepState.Pending;
        }

        // The entry is named only when not connecting, or from step 3 on. At step 2 the
        // placeholder stays, even if Entry is already set.
        Steps[0].Subtitle = _connection.Entry is { } entry && (!IsConnecting || step >= 3)
            ? $"Lowest load in {entry.CityName} · {Protocols.DisplayName(entry.Protocol)}"
            : "Picking the least loaded server";

        // An empty property name raises a change for all properties, which is why the computed
        // properties above need no notifications of their own.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>A match from the search box (sidebar).</summary>
/// <param name="Title">Row title.</param>
/// <param name="Subtitle">Row subtitle.</param>
/// <param name="Code">ISO alpha-2 country code, null for non-country rows.</param>
/// <param name="Open">Performs the search result's action.</param>
public sealed record SearchResult(string Title, string Subtitle, string? Code, IAsyncRelayCommand Open)
{
    /// <summary>
    /// The text joins the title and subtitle, for example "Title, Subtitle".
    /// </summary>
    public override string ToString() => $"{Title}, {Subtitle}";
}
