using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.ViewModels;

/// <summary>
/// The "Locations" sheet: free locations, the DORTEVO Plus countries, and — as
/// you drill in — a country's cities, and a city's servers.
/// </summary>
public sealed partial class LocationsViewModel : ObservableObject
{
    /// <summary>
    /// Caps only the rows inside an expanded city in the country view; the city level lists every
    /// server.
    /// </summary>
    private const int ServersPerCity = 4;

    private readonly ShellViewModel _shell;
    private readonly LocationService _locations;
    private readonly SettingsService _settings;
    private readonly PlusService _plus;
    private readonly ConnectionService _connection;
    private readonly ILogger _log;

    private CancellationTokenSource? _load;
    private CancellationTokenSource? _serverSearch;
    private CancellationTokenSource? _protocolSave;
    /// <summary>
    /// Set while code, not the user, changes ProtocolOption.IsEnabled. OnProtocolToggled returns
    /// early while it is set, so a bulk change saves once and a refused toggle isn't saved.
    /// </summary>
    private bool _applyingProtocols;

    /// <summary>
    /// Whether a countries listing has ever landed. <see cref="FreeCountries"/>
    /// being empty is only an answer once it has — until then it means the
    /// page hasn't asked.
    /// </summary>
    private bool _countriesShown;

    /// <summary>Which drill-down step the page is on.</summary>
    [ObservableProperty]
    private LocationLevel _level;

    [ObservableProperty]
    private Country? _country;

    [ObservableProperty]
    private City? _city;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _loadError;

    /// <summary>
    /// The heading shown when a level has no servers in the protocols the user
    /// picked, with an explanation in <see cref="FilterEmptyMessage"/>. The
    /// Fastest row goes with it.
    /// <para/>
    /// Null while loading or errored: those land as <see cref="LoadError"/>.
    /// </summary>
    [ObservableProperty]
    private string? _filterEmptyTitle;

    [ObservableProperty]
    private string? _filterEmptyMessage;

    /// <summary>
    /// Set while this sheet is picking a hop rather than a connection — so the
    /// country you are entering at isn't offered as its own exit.
    /// </summary>
    [ObservableProperty]
    private bool _isPickingExit;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isSearchingServers;

    /// <summary>Countries the plan can open.</summary>
    public ObservableCollection<CountryItem> FreeCountries { get; } = new();

    /// <summary>
    /// Countries above the API's plan. Shown — locked — so the page doubles
    /// as the place to find out what a Plus plan adds.
    /// </summary>
    public ObservableCollection<CountryItem> LockedCountries { get; } = new();

    public ObservableCollection<CityItem> Cities { get; } = new();

    public ObservableCollection<ServerItem> Servers { get; } = new();

    /// <summary>
    /// The protocols the user picks between — one toggle each. At least one
    /// always stays on. Built once from <see cref="Protocols.All"/>, so a new
    /// protocol is a row, not a screen.
    /// </summary>
    public ObservableCollection<ProtocolOption> ProtocolOptions { get; } = new();

    public ObservableCollection<SearchResult> SearchResults { get; } = new();

    /// <summary>The three places you went last, to reconnect in one tap.</summary>
    public ObservableCollection<RecentLocation> Recent { get; } = new();

    public LocationsViewModel(
        ShellViewModel shell,
        LocationService locations,
        SettingsService settings,
        PlusService plus,
        ConnectionService connection,
        ILogger<LocationsViewModel> log)
    {
        _shell = shell;
        _locations = locations;
        _settings = settings;
        _plus = plus;
        _connection = connection;
        _log = log;

        foreach (var protocol in Protocols.All)
            ProtocolOptions.Add(new ProtocolOption(
                protocol, settings.Data.Protocols.Contains(protocol), OnProtocolToggled));

        _settings.PropertyChanged += (_, _) => SyncProtocolOptions();

        _plus.PlusChanged += (_, _) =>
        {
            // Invalidate before reloading, so the reload that follows asks for listings fetched
            // under the new plan.
            _locations.Invalidate();
            _ = ReloadAsync();
        };

        _plus.PropertyChanged += (_, e) =>
        {
            // Only a change to IsPlus moves the plan-dependent labels.
            if (e.PropertyName != nameof(PlusService.IsPlus)) return;
            OnPropertyChanged(nameof(IsPlus));
            OnPropertyChanged(nameof(FreeHeader));
            NotifyFreeLocations();
        };
    }

    /// <summary>
    /// <see cref="PlusService.IsPlus"/>, for the page to bind to and redraw by.
    /// </summary>
    public bool IsPlus => _plus.IsPlus;

    /// <summary>There are locked countries to show. Drives the paid block's visibility.</summary>
    public bool HasLocked => LockedCountries.Count > 0;

    /// <summary>
    /// What the free block is called: "Free locations", or "All countries"
    /// for a Plus member.
    /// </summary>
    public string FreeHeader =>
        _plus.IsPlus ? "All countries" : "Free locations";

    /// <summary>
    /// Whitespace alone doesn't count as a search.
    /// </summary>
    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// The search ran and found nothing, once the server list has had time
    /// to load. While it's still loading the result is provisional.
    /// </summary>
    public bool NoSearchResults => IsSearching && SearchResults.Count == 0 && !IsSearchingServers;

    /// <summary>
    /// The free list came back empty, on a plan that isn't Plus: the API
    /// listed nothing this plan can connect to.
    /// </summary>
    public bool NoFreeLocations =>
        _countriesShown && !_plus.IsPlus && !IsLoading && LoadError is null
        && Level == LocationLevel.Countries && FreeCountries.Count == 0;

    /// <summary>Fastest needs somewhere free to go.</summary>
    public bool CanConnectFastest => !NoFreeLocations;

    /// <summary>
    /// The Fastest row belongs to a list with something in it. It goes when the
    /// list can't load, or when a level's servers are all filtered away.
    /// </summary>
    public bool ShowFastest => LoadError is null && FilterEmptyTitle is null;

    /// <summary>The header over the protocol toggles.</summary>
    public string ProtocolLabel => Format.ProtocolFilterLabel(_settings.Data.Protocols);

    /// <summary>The chosen protocols in words, for the "Fastest" subtitles.</summary>
    public string ProtocolSentence => Format.ProtocolList(_settings.ConnectProtocols);

    public string Title => Level switch
    {
        LocationLevel.Country => Country?.Name ?? "",
        LocationLevel.City => City?.Name ?? "",
        _ => IsPickingExit ? "Add a hop" : "Locations"
    };

    public string FastestTitle => Level switch
    {
        LocationLevel.Country => "Fastest in " + Country?.Name,
        LocationLevel.City => "Fastest in " + City?.Name,
        _ => IsPickingExit ? "Fastest exit" : "Fastest location"
    };

    public string FastestSubtitle => Level switch
    {
        LocationLevel.Country =>
            $"Lowest-load server among {Country?.ServersAvailable} that uses {ProtocolSentence}",
        LocationLevel.City =>
            $"Lowest-load server among {City?.ServersAvailable} that uses {ProtocolSentence}",
        _ => IsPickingExit
            ? "Lowest load outside " + _connection.Entry?.CountryName
            : "The least loaded server for you"
    };

    public string ServersHeader =>
        $"Servers · {City?.ServersAvailable}";

    /// <summary>
    /// The country you are entering at, named in the subtitle — so a tap on
    /// the right country is a tap you can see you made. Null when you are not
    /// picking a hop.
    /// </summary>
    public string? EntryCountry => IsPickingExit ? _connection.Entry?.CountryName : null;

    /// <summary>
    /// What you are entering at, for the pick-an-exit header: not a location
    /// you chose, the one you are already on.
    /// </summary>
    public string PickExitEntryText => _connection.Entry is { } e ? "Entry · " + e.Place : "";

    /// <summary>The server and the way into it, quieter than <see cref="PickExitEntryText"/>.</summary>
    public string PickExitEntryDetail =>
        _connection.Entry is { } e ? e.ServerName + " · " + e.Protocol.DisplayName() : "";

    /// <summary>
    /// An empty name tells bindings that every property changed. A level change alters most
    /// computed labels at once.
    /// </summary>
    partial void OnLevelChanged(LocationLevel value) => OnPropertyChanged(string.Empty);

    partial void OnCountryChanged(Country? value) => NotifyPlace();

    partial void OnCityChanged(City? value) => NotifyPlace();

    partial void OnIsLoadingChanged(bool value) => NotifyFreeLocations();

    partial void OnLoadErrorChanged(string? value)
    {
        NotifyFreeLocations();
        OnPropertyChanged(nameof(ShowFastest));
    }

    partial void OnFilterEmptyTitleChanged(string? value) => OnPropertyChanged(nameof(ShowFastest));

    /// <summary>
    /// The picking-exit flag changes Title, FastestTitle, FastestSubtitle and EntryCountry
    /// together, so everything is refreshed. Leaving the pick rebuilds the country rows, so the
    /// entry country is no longer marked.
    /// </summary>
    partial void OnIsPickingExitChanged(bool value)
    {
        OnPropertyChanged(string.Empty);
        if (!value && _locations.CachedCountries is { } loaded) CopyCountries(loaded);
    }

    partial void OnSearchTextChanged(string value) => UpdateSearch();

    partial void OnIsSearchingServersChanged(bool value) => OnPropertyChanged(nameof(NoSearchResults));

    private void NotifyPlace()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(FastestTitle));
        OnPropertyChanged(nameof(FastestSubtitle));
        OnPropertyChanged(nameof(ServersHeader));
    }

    private void NotifyFreeLocations()
    {
        OnPropertyChanged(nameof(NoFreeLocations));
        OnPropertyChanged(nameof(CanConnectFastest));
    }

    /// <summary>
    /// Opens the sheet, refreshing the recent places and — when that's what
    /// is showing, or nothing is yet — the country list.
    /// </summary>
    public async Task ShowAsync(bool pickExit)
    {
        IsPickingExit = pickExit;

        Recent.Clear();
        // Fastest entries are skipped, and at most three rows are kept.
        foreach (var location in _settings.Data.Recent
            .Where(r => r.Target is not ConnectTarget.Fastest)
            .Take(3))
            Recent.Add(location);

        // Picking an exit always rebuilds the list, because CopyCountries marks the entry country
        // only while IsPickingExit is set. Otherwise a drilled-in level is kept as it was.
        if (pickExit || Level == LocationLevel.Countries || FreeCountries.Count == 0)
            await LoadCountriesAsync();
    }

    /// <remarks>
    /// For refreshing whatever you were already looking at when that's
    /// invalidated.
    /// </remarks>
    public Task ReloadAsync() => Level switch
    {
        LocationLevel.City when City is not null => LoadCityAsync(City),
        LocationLevel.Country when Country is not null => LoadCountryAsync(Country),
        _ => LoadCountriesAsync(force: true)
    };

    [RelayCommand]
    private Task RetryAsync() => ReloadAsync();

    [RelayCommand]
    private Task GoToCountriesAsync()
    {
        Country = null;
        City = null;
        return LoadCountriesAsync();
    }

    [RelayCommand]
    private Task GoToCountryAsync() => Country is not null
        ? LoadCountryAsync(Country)
        : GoToCountriesAsync();

    [RelayCommand]
    private Task BackAsync() => Level switch
    {
        LocationLevel.City => GoToCountryAsync(),
        LocationLevel.Country => GoToCountriesAsync(),
        _ => Task.CompletedTask
    };

    [RelayCommand]
    private void CancelPickExit()
    {
        IsPickingExit = false;
        // Leaving the pick also clears the flag, so the next opening starts as a normal picker.
        _shell.ShowHome();
    }

    [RelayCommand]
    private Task ConnectFastestAsync() =>
        // At a country or city this is "the fastest there", not "the fastest
        // anywhere": the fastest server in the place you are standing.
        UseAsync(Level switch
        {
            LocationLevel.Country when Country is not null
                => new RecentLocation(
                    Country.Name, Country.Id, Country.Code, null, null, null),
            LocationLevel.City when City is not null && Country is not null
                => new RecentLocation(
                    Country.Name + " · " + City.Name, Country.Id, Country.Code, City.Id, null, null),
            _ => new RecentLocation("Fastest location", null, null, null, null, null)
        });

    [RelayCommand]
    private Task ConnectRecentAsync(RecentLocation location) => UseAsync(location);

    /// <summary>Every protocol back on, in one tap — the way out of having narrowed the list.</summary>
    [RelayCommand]
    private void ToggleAllProtocols()
    {
        // Without the flag each option would call OnProtocolToggled and save on its own; with it
        // there is one save after all are on.
        _applyingProtocols = true;
        foreach (var option in ProtocolOptions)
            option.IsEnabled = true;
        _applyingProtocols = false;

        SaveProtocols();
    }

    /// <summary>
    /// Moves the toggles to the saved set, if anything else moved it. A write
    /// from here also lands here, and finds nothing left to do.
    /// </summary>
    private void SyncProtocolOptions()
    {
        var chosen = _settings.Data.Protocols;
        // Our own Update raises PropertyChanged too; this early return turns that echo into a
        // no-op and stops a loop.
        if (ProtocolOptions.All(o => o.IsEnabled == chosen.Contains(o.Protocol))) return;

        _applyingProtocols = true;
        foreach (var option in ProtocolOptions)
            option.IsEnabled = chosen.Contains(option.Protocol);
        _applyingProtocols = false;

        OnPropertyChanged(nameof(ProtocolLabel));
        OnPropertyChanged(nameof(ProtocolSentence));
        OnPropertyChanged(nameof(FastestSubtitle));
    }

    /// <summary>
    /// A toggle flipped. Turning the last one off is refused; anything else
    /// is saved.
    /// </summary>
    private void OnProtocolToggled(ProtocolOption option)
    {
        if (_applyingProtocols) return;

        // The toggle has already flipped by the time this runs, so no option enabled means the
        // user just turned off the last one.
        if (!ProtocolOptions.Any(o => o.IsEnabled))
        {
            // The last one on — refused, so re-light it (the toggle has already
            // turned). A signal, not a dead switch.
            _applyingProtocols = true;
            // Re-lighting fires the callback again; the flag set above makes that call return at
            // once.
            option.IsEnabled = true;
            _applyingProtocols = false;
            return;
        }

        SaveProtocols();
    }

    private void SaveProtocols()
    {
        var chosen = ProtocolOptions.Where(o => o.IsEnabled).Select(o => o.Protocol).ToList();
        _settings.Update(d => d with { Protocols = chosen });

        OnPropertyChanged(nameof(ProtocolLabel));
        OnPropertyChanged(nameof(ProtocolSentence));
        OnPropertyChanged(nameof(FastestSubtitle));

        // Not awaited. The reload waits for taps to settle.
        _ = ReloadSoonAsync();
    }

    /// <summary>
    /// Reloads once the taps settle, so narrowing protocols down one by one
    /// doesn't cost a request for every stop along the way.
    /// </summary>
    private async Task ReloadSoonAsync()
    {
        _protocolSave?.Cancel();
        // Each save cancels the pending wait and starts a new one, so only the last tap in a burst
        // reloads. Three taps 100 ms apart give one reload, 400 ms after the third.
        var cts = _protocolSave = new CancellationTokenSource();
        try
        {
            await Task.Delay(400, cts.Token);
        }
        catch (OperationCanceledException) { return; }

        await ReloadAsync();
    }

    private async Task LoadCountriesAsync(bool force = false)
    {
        // Cancel the previous load first, so a slower response for a level the user already left
        // can't overwrite this one.
        var ct = NewLoad();
        Level = LocationLevel.Countries;
        ClearFilterEmpty();

        // A cached list shows at once. The loader appears only when there is nothing at all to
        // show. The fetch below still runs and replaces the list.
        var cached = _locations.CachedCountries;
        if (cached is not null && !force)
            CopyCountries(cached);
        else if (FreeCountries.Count == 0)
            IsLoading = true;

        try
        {
            var countries = await _locations.CountriesAsync(force, ct);
            // A newer load owns the page now; leave its state alone.
            if (ct.IsCancellationRequested) return;

            CopyCountries(countries);
            LoadError = null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "locations: countries failed");
            // A stale page beats a loader, when there was one.
            if (FreeCountries.Count == 0)
                LoadError = "DORTEVO couldn’t load locations. Check your connection and try again.";
        }
        finally
        {
            // Only the current load may clear the spinner. A superseded one would otherwise hide
            // the loader of the load that replaced it.
            if (!ct.IsCancellationRequested)
                IsLoading = false;
        }
    }

    private Task OpenCountryAsync(CountryItem item)
    {
        // The entry country's row is shown but can't be opened.
        if (item.IsDisabled)
            return Task.CompletedTask;

        // A locked country leads to the Plus page instead of its cities.
        if (item.IsLocked)
        {
            _shell.ShowPlus();
            return Task.CompletedTask;
        }

        // Clearing the text runs UpdateSearch, which empties the results before the country opens.
        SearchText = "";
        return LoadCountryAsync(item.Country);
    }

    private async Task LoadCountryAsync(Country country)
    {
        var ct = NewLoad();
        // Level state is set before the await, so the title and header switch at once rather than
        // when the data lands.
        Country = country;
        City = null;
        Level = LocationLevel.Country;
        Cities.Clear();
        ClearFilterEmpty();
        IsLoading = true;
        LoadError = null;

        try
        {
            var cities = await _locations.CitiesAsync(country.Id, ct);
            if (ct.IsCancellationRequested) return;

            foreach (var city in cities)
                Cities.Add(new CityItem(city, ToggleCityAsync, c => LoadCityAsync(c.City)));

            // A country with no cities in the chosen protocols says why.
            if (cities.Count == 0)
            {
                await ExplainEmptyAsync(country, ct);
                return;
            }

            // Most countries have one city. Open it at once rather than
            // presenting a single row to tap.
            if (Cities.Count == 1)
                await ToggleCityAsync(Cities[0]);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "locations: cities failed");
            LoadError = "DORTEVO couldn’t load this country. Check your connection and try again.";
        }
        finally
        {
            if (!ct.IsCancellationRequested)
                IsLoading = false;
        }
    }

    // Expanding a city row loads its servers once, capped at
    // ServersPerCity; collapsing keeps what was loaded.
    private async Task ToggleCityAsync(CityItem item)
    {
        // Flip first. Fetch only when the row opens and holds no servers. A city whose fetch
        // failed or came back empty is fetched again on the next expand.
        item.IsExpanded = !item.IsExpanded;
        if (!item.IsExpanded || item.Servers.Count > 0) return;

        item.IsLoading = true;
        try
        {
            foreach (var server in (await _locations.ServersAsync(item.City.Id))
                .Take(ServersPerCity))
                item.Servers.Add(NewServer(server, item.City.Name));
            item.Changed();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "locations: servers failed");
        }
        finally
        {
            item.IsLoading = false;
        }
    }

    private async Task LoadCityAsync(City city)
    {
        var ct = NewLoad();
        City = city;
        Level = LocationLevel.City;
        // Cleared before the fetch so the last city's servers don't show under this city's title.
        Servers.Clear();
        ClearFilterEmpty();
        IsLoading = true;
        LoadError = null;

        try
        {
            var servers = await _locations.ServersAsync(city.Id, ct);
            if (ct.IsCancellationRequested) return;

            foreach (var server in servers)
                Servers.Add(NewServer(server, city.Name));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "locations: servers failed");
            LoadError = "DORTEVO couldn’t load these servers. Check your connection and try again.";
        }
        finally
        {
            if (!ct.IsCancellationRequested)
                IsLoading = false;
        }
    }

    private ServerItem NewServer(Server server, string cityName) =>
        new(server, cityName, _ =>
        {
            // Reads "Country · City" when a country is set, otherwise the server's own name.
            var countryName = Country is { } c ? c.Name + " · " + cityName : server.Name;
            return UseAsync(new RecentLocation(
                countryName, Country?.Id, Country?.Code, server.CityId, server.Id,
                Protocols.Parse(server.Protocol)));
        });

    /// <summary>
    /// The level is about to say <b>"there's nothing here"</b>. Say
    /// <b><i>why</i></b>: when the country <b>has</b> servers, just not in the
    /// protocols the user filtered to, the message says how many.
    /// </summary>
    private async Task ExplainEmptyAsync(Country country, CancellationToken ct)
    {
        // The count may be null. "is > 0" sends both null and zero to the generic sentence.
        var inAll = await _locations.AllProtocolsCountAsync(country.Id);
        // A level left meanwhile isn't the one this explains.
        if (ct.IsCancellationRequested) return;
        FilterEmptyTitle = "No servers in " + country.Name + " use " + ProtocolSentence;
        FilterEmptyMessage = inAll is > 0
            ? country.Name + " has " + Format.Servers(inAll.Value)
              + ", but none of them speak the protocols you picked. Turn on another protocol, or show servers for all of them."
            : "Turn on another protocol, or show servers for all of them.";
    }

    /// <summary>
    /// Removes the explanation, so a level that is about to fill, or to
    /// report a load error, never shows a stale sentence about the one it
    /// left. Every level-change path calls this before clearing the lists.
    /// </summary>
    private void ClearFilterEmpty()
    {
        FilterEmptyTitle = null;
        FilterEmptyMessage = null;
    }

    private async Task UseAsync(RecentLocation location)
    {
        // Picking a hop ends the pick and goes home before the hop is added. The connection is not
        // replaced.
        if (IsPickingExit)
        {
            IsPickingExit = false;
            _shell.ShowHome();
            await _connection.AddHopAsync(location);
            return;
        }

        await _shell.ConnectAsync(location);
    }

    /// <summary>
    /// Matches the query against what has been loaded so far: every country,
    /// every city of every country opened, and — once the server list is in
    /// hand — every server. The server list is fetched once, if it isn't yet.
    /// </summary>
    private void UpdateSearch()
    {
        // Results are rebuilt from scratch on every call, never merged.
        SearchResults.Clear();

        var query = SearchText.Trim();
        if (query.Length > 0)
        {
            // Countries match by name, locked ones included and badged as Plus.
            foreach (var country in FreeCountries.Concat(LockedCountries)
                .Where(c => c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Take(8))
            {
                SearchResults.Add(new SearchResult(
                    country.Name,
                    country.IsLocked ? "DORTEVO Plus" : country.Subtitle,
                    country.Code,
                    new AsyncRelayCommand(() => OpenCountryAsync(country))));
            }

            // Cities matched from opened countries are recorded here, so AddCityResults doesn't
            // list them a second time.
            var shown = new HashSet<string>();
            foreach (var pair in _locations.LoadedCities()
                .Where(x => x.City.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Take(8))
            {
                var country = pair.Country;
                var city = pair.City;
                shown.Add(city.Id);
                SearchResults.Add(new SearchResult(
                    city.Name,
                    country.Name + " · " + Format.Servers(city.ServersAvailable),
                    country.Code,
                    new AsyncRelayCommand(async () =>
                    {
                        SearchText = "";
                        // Loading the city doesn't set Country, so set it first.
                        Country = country;
                        await LoadCityAsync(city);
                    })));
            }

            // The full server list is used only once cached. A fetch starts only from two
            // characters up, so a single letter doesn't trigger one.
            var all = _locations.CachedAllServers;
            if (all is not null)
            {
                AddCityResults(all, query, shown);
                AddServerResults(all, query);
            }
            else if (query.Length >= 2)
            {
                _ = LoadServersForSearchAsync();
            }
        }

        // IsSearching and NoSearchResults are computed, so nothing else raises them.
        OnPropertyChanged(nameof(IsSearching));
        OnPropertyChanged(nameof(NoSearchResults));
    }

    /// <summary>
    /// One row per city whose name matches, however many of its servers it
    /// has. Cities already listed are left out rather than listed twice.
    /// </summary>
    private void AddCityResults(IReadOnlyList<Server> servers, string query, HashSet<string> shown)
    {
        // Servers with no city id are skipped. "== true" also rules out a server whose City is
        // null.
        var eligible = servers
            .Where(s => s.CityId is { } cityId && !shown.Contains(cityId)
                && s.City?.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);

        // One row per city id. The first server in each group stands in for its city when opened.
        foreach (var group in eligible
            .GroupBy(s => s.CityId)
            .Take(8))
        {
            var first = group.First();
            var detail = string.Join(" · ",
                new[]
                {
                    first.Country?.Name,
                    Format.Servers(group.Count())
                }.Where(x => !string.IsNullOrEmpty(x)));

            SearchResults.Add(new SearchResult(
                first.City.Name,
                detail,
                first.Country?.Code,
                new AsyncRelayCommand(() => OpenServerCityAsync(first))));
        }
    }

    private void AddServerResults(IReadOnlyList<Server> servers, string query)
    {
        foreach (var server in servers.Where(s => s.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)).Take(8))
        {
            // The detail reads city · country · protocol, so a row under a
            // protocol filter says which protocol the server speaks.
            var place = string.Join(" · ",
                new[]
                {
                    server.City?.Name,
                    server.Country?.Name
                }.Where(x => !string.IsNullOrEmpty(x)));
            // Falls back to the raw protocol string when it doesn't parse.
            var protocol = (server.ParsedProtocol is { } p ? p.DisplayName() : null) ?? server.Protocol;

            SearchResults.Add(new SearchResult(
                server.Name,
                place.Length > 0 ? place + " · " + protocol : protocol,
                server.Country?.Code,
                new AsyncRelayCommand(() => OpenServerCityAsync(server))));
        }
    }

    private async Task LoadServersForSearchAsync()
    {
        // A newer search cancels the older fetch. The 300 ms wait is cancelled with it, so fast
        // typing starts at most one request.
        _serverSearch?.Cancel();
        var cts = _serverSearch = new CancellationTokenSource();

        IsSearchingServers = true;
        try
        {
            // Typing produces one keystroke at a time; start the fetch once
            // the user has paused rather than at the first letter.
            await Task.Delay(300, cts.Token);
            await _locations.AllServersAsync(cts.Token);
            // Re-run the match so results from the fetched list appear without another keystroke.
            if (!cts.IsCancellationRequested)
                UpdateSearch();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "locations: server search failed");
        }
        finally
        {
            // A newer search may have started; only the latest one owns the
            // flag, or the spinner would be cleared under it.
            if (_serverSearch == cts)
                IsSearchingServers = false;
        }
    }

    /// <summary>
    /// Opens the city a matched server lives in, with that city's servers
    /// behind it — or its country, when the city isn't listed there.
    /// </summary>
    private async Task OpenServerCityAsync(Server server)
    {
        SearchText = "";

        try
        {
            var countries = _locations.CachedCountries
                ?? await _locations.CountriesAsync();
            var country = countries.FirstOrDefault(c => c.Id == server.CountryId);
            // A server whose country isn't in the listing opens nothing.
            if (country is null) return;

            if (country.IsLocked)
            {
                _shell.ShowPlus();
                return;
            }

            // If the city is missing from the country's listing, open the country instead of a city
            // with no parent.
            var cities = await _locations.CitiesAsync(country.Id);
            var city = cities.FirstOrDefault(c => c.Id == server.CityId);
            if (city is null)
            {
                await LoadCountryAsync(country);
                return;
            }

            // LoadCityAsync doesn't set Country, and titles and server labels read it.
            Country = country;
            await LoadCityAsync(city);
        }
        catch (Exception ex)
        {
            // The lookups above aren't a level's own load, so their failure is reported here.
            _log.LogWarning(ex, "locations: opening a server's city failed");
            LoadError = "DORTEVO couldn’t load this country. Check your connection and try again.";
        }
    }

    private CancellationToken NewLoad()
    {
        // The previous load's token is cancelled, so its result checks find it stale.
        _load?.Cancel();
        _load = new CancellationTokenSource();
        return _load.Token;
    }

    /// <remarks>
    /// The lists are replaced rather than diffed, so the collection keeps one
    /// instance for the page's lifetime — and with it what it's bound to.
    /// </remarks>
    private void CopyCountries(IReadOnlyList<Country> countries)
    {
        // Set before filling, so NoFreeLocations can treat an empty free list as a real answer.
        _countriesShown = true;

        // When picking an exit, the entry country is not a choice for it.
        // Its row keeps its place, labelled as the entry country, and can't
        // be opened.
        string? entryCode = IsPickingExit ? _connection.Entry?.CountryCode : null;

        FreeCountries.Clear();
        LockedCountries.Clear();
        foreach (var country in countries)
        {
            var isEntry = entryCode is not null
                && string.Equals(country.Code, entryCode, StringComparison.OrdinalIgnoreCase);
            var subtitle = isEntry ? "Entry country" : Format.Servers(country.ServersAvailable);
            var item = new CountryItem(country, subtitle, isEntry, OpenCountryAsync);
            if (country.IsLocked)
                LockedCountries.Add(item);
            else
                FreeCountries.Add(item);
        }

        OnPropertyChanged(nameof(HasLocked));
        OnPropertyChanged(nameof(FreeHeader));
        OnPropertyChanged(nameof(IsPlus));
        NotifyFreeLocations();
        // The search reads these lists, so matches are recomputed against the new ones.
        UpdateSearch();
    }

}
