using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORTEVO.Core.Api;
using DORTEVO.Core.Models;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Services;

/// <summary>
/// Pick-location data — countries, their cities, each city's servers — cached per process.
/// Keyed by the currently selected protocol set and Plus status, since both change which
/// servers the api reports.
/// </summary>
public sealed class LocationService
{
    private readonly SdkApi _sdk;
    private readonly SettingsService _settings;
    private readonly PlusService _plus;
    private readonly DeviceService _devices;
    private readonly ILogger<LocationService> _log;

    public LocationService(
        SdkApi sdk,
        SettingsService settings,
        PlusService plus,
        DeviceService devices,
        ILogger<LocationService> log
    )
    {
        _sdk = sdk;
        _settings = settings;
        _plus = plus;
        _devices = devices;
        _log = log;
    }

    /// <summary>The lists are device-scoped and the device registers at app start; wait for
    /// that registration instead of firing a device-scoped call that would fail.</summary>
    private async Task DeviceReadyAsync(CancellationToken ct)
    {
        if (_devices.Current is not null)
        {
            return;
        }
        try
        {
            // A device that never registers ends the wait at the timeout; the call below
            // then surfaces the failure.
            await _devices.Started.WaitAsync(TimeSpan.FromSeconds(30), ct);
        }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// For example, if Filter() returns "abc", a free account keys as "abc" and a Plus account as
    /// "abc+".
    /// </summary>
    private string Key => Protocols.Filter(_settings.ConnectProtocols) + (_plus.IsPlus ? "+" : "");

    /// <summary>
    /// Countries and the full catalog are keyed by Key alone. Cities and servers are keyed by Key +
    /// "|" + the parent id, e.g. "abc+|42".
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<Country>> _countries = new();
    private readonly Dictionary<string, IReadOnlyList<City>> _cities = new();
    private readonly Dictionary<string, IReadOnlyList<Server>> _servers = new();
    private readonly Dictionary<string, IReadOnlyList<Server>> _allServers = new();

    /// <summary>Cached countries for the current filter, if any.</summary>
    public IReadOnlyList<Country>? CachedCountries => _countries.GetValueOrDefault(Key);

    public async Task<IReadOnlyList<Country>> CountriesAsync(
        bool refresh = false,
        CancellationToken ct = default
    )
    {
        var key = Key;
        // Only countries can be forced past the cache. Cities, servers and the full catalog stay
        // cached until Invalidate.
        if (!refresh && _countries.TryGetValue(key, out var cached))
        {
            return cached;
        }
        await DeviceReadyAsync(ct);
        // A plan that isn't Plus asks for the locked countries too, so they can be offered.
        var fresh = await _sdk.CountriesAsync(_settings.ConnectProtocols, withLocked: !_plus.IsPlus, ct);
        _countries[key] = fresh;
        return fresh;
    }

    public async Task<IReadOnlyList<City>> CitiesAsync(
        string countryId,
        CancellationToken ct = default
    )
    {
        // A country's cities are cached separately for each protocol filter and Plus status.
        var key = Key + "|" + countryId;
        if (_cities.TryGetValue(key, out var cached))
        {
            return cached;
        }
        await DeviceReadyAsync(ct);
        var fresh = await _sdk.CitiesAsync(countryId, _settings.ConnectProtocols, ct);
        _cities[key] = fresh;
        return fresh;
    }

    public async Task<IReadOnlyList<Server>> ServersAsync(
        string cityId,
        CancellationToken ct = default
    )
    {
        var key = Key + "|" + cityId;
        if (_servers.TryGetValue(key, out var cached))
        {
            return cached;
        }
        await DeviceReadyAsync(ct);
        var fresh = await _sdk.ServersAsync(
            cityId,
            _settings.ConnectProtocols,
            AllServersPage,
            ct
        );
        _servers[key] = fresh;
        return fresh;
    }

    /// <summary>Cities already cached for the current filter, with their country: the
    /// quick-filter index — countries and cities only.</summary>
    public IEnumerable<(Country Country, City City)> LoadedCities()
    {
        // With no countries cached for the current key, every city is skipped and nothing is
        // yielded.
        var countries = CachedCountries ?? [];
        foreach (var (key, cities) in _cities)
        {
            // The trailing "|" matters: Key "abc" without it would also match the Plus entries
            // "abc+|…".
            if (!key.StartsWith(Key + "|", StringComparison.Ordinal))
            {
                continue;
            }
            foreach (var city in cities)
            {
                // Cities whose country is not in the cached list are left out.
                if (countries.FirstOrDefault(c => c.Id == city.CountryId) is { } country)
                {
                    yield return (country, city);
                }
            }
        }
    }

    /// <summary>Cached full list for the current filter, if any.</summary>
    public IReadOnlyList<Server>? CachedAllServers => _allServers.GetValueOrDefault(Key);

    /// <summary>The page size of one all-servers request: big catalogs arrive in pages of
    /// this size.</summary>
    private const int AllServersPage = 100;

    /// <summary>The catalog read stops at this many servers — a safety net against a
    /// catalog that grows without bound.</summary>
    private const int AllServersMax = 2_000;

    /// <summary>The whole catalog, every available endpoint under every location — read
    /// in pages.</summary>
    public async Task<IReadOnlyList<Server>> AllServersAsync(CancellationToken ct = default)
    {
        var key = Key;
        if (_allServers.TryGetValue(key, out var cached))
        {
            return cached;
        }
        await DeviceReadyAsync(ct);
        var all = new List<Server>();
        // Offsets run 0, 100, … 1900: at most 20 requests and 2,000 servers. A catalog that is an
        // exact multiple of 100 costs one extra request that returns an empty page.
        for (var offset = 0; offset < AllServersMax; offset += AllServersPage)
        {
            var page = await _sdk.AllServersAsync(
                _settings.ConnectProtocols,
                AllServersPage,
                offset,
                ct
            );
            all.AddRange(page);
            // A short page marks the end of the catalog.
            if (page.Count < AllServersPage)
            {
                break;
            }
        }
        // A read cut off at AllServersMax is cached as if it were the whole catalog.
        _allServers[key] = all;
        return all;
    }

    /// <summary>Servers available in a country across all protocols, regardless of the
    /// current filter.</summary>
    public async Task<int?> AllProtocolsCountAsync(string countryId)
    {
        // Any failure returns null instead of throwing, so callers can leave the count out.
        try
        {
            await DeviceReadyAsync(CancellationToken.None);
            // This call always uses every protocol and lists the locked countries too, whatever
            // the settings or Plus status, and its result is not cached.
            var countries = await _sdk.CountriesAsync(Protocols.All, withLocked: true);
            return countries.FirstOrDefault(c => c.Id == countryId)?.ServersAvailable;
        }
        catch (Exception ex)
        {
            _log.LogInformation("locations: all-protocol count failed: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>Clears cached lists (call after filter or Plus status changes).</summary>
    public void Invalidate()
    {
        // Entries for every key are cleared, not just those for the current filter.
        _countries.Clear();
        _cities.Clear();
        _servers.Clear();
        _allServers.Clear();
    }
}
