/*
 * Wraps the Sdk-target endpoints: device registration, the country, city and server catalog,
 * credential rental, connection confirmation and IP lookup. Every catalog and credential call
 * builds the same filter query from the protocol list, and ids are escaped before they enter a
 * path. The app token is sent only with registration; other calls rely on the transport's device
 * token header.
 */
using DORTEVO.Core.Models;

namespace DORTEVO.Core.Api;

/// <summary>The registered .SDK backend — the business logic: connection method, subscription,
/// country / city / server catalog.</summary>
public sealed class SdkApi(ApiTransport http, string appToken)
{
    /// <summary>Registers this install.</summary>
    public Task<Device> RegisterDeviceAsync(string platform, CancellationToken ct = default)
        => http.PostAsync<Device>(ApiTarget.Sdk, "/device", new { app_token = appToken, platform }, ct);

    /// <summary>Loads the registered device.</summary>
    public Task<Device> GetDeviceAsync(CancellationToken ct = default)
        => http.GetAsync<Device>(ApiTarget.Sdk, "/device", ct);

    /// <summary>
    /// With withLocked false the locked parameter is left out entirely.
    /// </summary>
    public Task<List<Country>> CountriesAsync(IEnumerable<Protocol> protocols, bool withLocked,
        CancellationToken ct = default)
        => http.GetAsync<List<Country>>(ApiTarget.Sdk,
            $"/country?filter={Protocols.Filter(protocols)}" + (withLocked ? "&locked=true" : ""), ct);

    public Task<List<City>> CitiesAsync(string countryId, IEnumerable<Protocol> protocols,
        CancellationToken ct = default)
        => http.GetAsync<List<City>>(ApiTarget.Sdk,
            $"/country/{Esc(countryId)}/city?filter={Protocols.Filter(protocols)}", ct);

    /// <summary>
    /// Returns one page of up to limit servers for a city, least-loaded first, with no offset.
    /// </summary>
    public Task<List<Server>> ServersAsync(string cityId, IEnumerable<Protocol> protocols, int limit = 100,
        CancellationToken ct = default)
        => http.GetAsync<List<Server>>(ApiTarget.Sdk,
            $"/city/{Esc(cityId)}/servers?filter={Protocols.Filter(protocols)}&sort=CURRENT_LOAD&limit={limit}", ct);

    /// <summary>
    /// Pages with limit and offset, and asks for each server's country and city to be embedded.
    /// </summary>
    public Task<List<Server>> AllServersAsync(IEnumerable<Protocol> protocols, int limit, int offset,
        CancellationToken ct = default)
        => http.GetAsync<List<Server>>(ApiTarget.Sdk,
            $"/servers?filter={Protocols.Filter(protocols)}&sort=CURRENT_LOAD&limit={limit}&offset={offset}&relations=country,city", ct);

    public Task<Server> ServerAsync(string serverId, CancellationToken ct = default)
        => http.GetAsync<Server>(ApiTarget.Sdk, $"/server/{Esc(serverId)}?relations=country,city", ct);

    /// <summary>Rents connection credentials for a country, a city, a specific server or any of them.</summary>
    public Task<Credentials> CredentialsAsync(ConnectTarget target, IEnumerable<Protocol> protocols,
        CancellationToken ct = default)
    {
        // The query goes after the chosen path; OnServer "s1" yields
        // /server/s1/credentials?filter=... .
        var qs = $"?filter={Protocols.Filter(protocols)}";
        // Any target that matches none of the three cases, null included, uses the catch-all
        // /credentials.
        var path = target switch
        {
            ConnectTarget.InCountry c => $"/country/{Esc(c.CountryId)}/credentials",
            ConnectTarget.InCity ci => $"/city/{Esc(ci.CityId)}/credentials",
            ConnectTarget.OnServer s => $"/server/{Esc(s.ServerId)}/credentials",
            _ => "/credentials",
        };
        // An empty object is sent so the POST carries a "{}" body rather than none.
        return http.PostAsync<Credentials>(ApiTarget.Sdk, path + qs, new { }, ct);
    }

    /// <summary>Confirms a rented connection took; returns its exit IP.</summary>
    public Task<IpInfo> ConfirmConnectionAsync(string connectionId, CancellationToken ct = default)
        => http.PostAsync<IpInfo>(ApiTarget.Sdk, $"/connection/{Esc(connectionId)}", new { }, ct);

    /// <summary>The caller's public IP, read over a fresh connection.</summary>
    public Task<IpInfo> IpAsync(CancellationToken ct = default)
        => http.GetFreshAsync<IpInfo>(ApiTarget.Sdk, $"/ip?_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", ct);

    /// <summary>
    /// Escaping keeps an id inside one path segment; "a/b" becomes "a%2Fb".
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);
}
