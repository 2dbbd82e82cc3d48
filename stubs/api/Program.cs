// Stand-in for the DORTEVO backend, on one loopback port: the .SDK API (devices, catalog,
// credentials), the .APP API (account devices, subscription, user) and the account service
// (token exchange, plans), told apart by the final-point header as ApiTransport sends it; the
// sign-in and billing pages of id.vendor.example; the mirror list; the release feed and archive
// of downloads.example/dortevo. The catalog comes from catalog.json; devices, accounts, sessions
// and sign-ins live in memory, or in the file DORTEVO_STUB_STATE names; one-time codes and rented
// connections live in memory. Billing always answers unpaid: only POST /test/plus, which the
// program never calls, turns Plus on.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Mvc;
using DORTEVO.Core.Api;
using DORTEVO.Core.Auth;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;

var builder = WebApplication.CreateBuilder(args);
// One line per request: what the program asked, and the answer's status.
builder.Logging.AddSimpleConsole(o => o.SingleLine = true)
    .AddFilter("Microsoft.AspNetCore", LogLevel.Warning)
    .AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Information);
// Request bodies arrive in snake_case, as ApiTransport writes them.
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.PropertyNameCaseInsensitive = true;
});
var app = builder.Build();
var log = app.Logger;

string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
var catalog = JsonSerializer.Deserialize<Catalog>(
    File.ReadAllText(Env("DORTEVO_STUB_CATALOG") ?? Path.Combine(AppContext.BaseDirectory, "catalog.json")),
    new JsonSerializerOptions(ApiTransport.Json) { ReadCommentHandling = JsonCommentHandling.Skip })!;
// What App.ConfigureServices registers devices with.
var appToken = Env("DORTEVO_STUB_APP_TOKEN") ?? "YOUR_APP_TOKEN";
var enrolAfter = TimeSpan.FromSeconds(double.Parse(Env("DORTEVO_STUB_ENROL_SECONDS") ?? "0"));
var defaultEmail = Env("DORTEVO_STUB_EMAIL") ?? "person@example.com";
var mirrors = (Env("DORTEVO_STUB_MIRRORS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(e => new Mirror(MirrorTypes.Regular, e.Trim(), null)).ToList();
// Servers whose tunnels come up but pass no traffic.
var silent = (Env("DORTEVO_STUB_SILENT_SERVERS") ?? "").Split(',', StringSplitOptions.TrimEntries).ToHashSet();
var releaseVersion = Env("DORTEVO_STUB_RELEASE_VERSION");
var releaseArchive = Env("DORTEVO_STUB_RELEASE_ARCHIVE") is { } a ? Path.GetFullPath(a) : null;

// ApiTransport's options, without the members the client computes for itself (such as
// Server.ParsedProtocol), which the wire doesn't carry.
var wire = new JsonSerializerOptions(ApiTransport.Json)
{
    TypeInfoResolver = new DefaultJsonTypeInfoResolver
    {
        Modifiers =
        {
            t =>
            {
                if (t.Type.Assembly != typeof(Server).Assembly) return;
                foreach (var p in t.Properties.Where(p => p.Set is null).ToList()) t.Properties.Remove(p);
            },
        },
    },
};

var devices = new Dictionary<string, Dev>();
var accounts = new Dictionary<string, Account>();   // by email
var sessions = new Dictionary<string, Account>();   // by session token
var grants = new Dictionary<string, Grant>();       // by one-time code
var rentals = new Dictionary<string, Rental>();     // by connection id
// One request at a time, so the state above needs no other locking.
var gate = new SemaphoreSlim(1);

// DORTEVO_STUB_STATE keeps accounts, devices with their sign-ins, and sessions across runs: read
// here when the file exists, written after each request that isn't a GET. A device's or a
// session's account is stored as a copy and found again by its email.
var stateFile = Env("DORTEVO_STUB_STATE");
if (stateFile is not null && File.Exists(stateFile))
{
    var saved = JsonSerializer.Deserialize<State>(File.ReadAllText(stateFile), wire)!;
    foreach (var account in saved.Accounts) accounts[account.Email] = account;
    foreach (var d in saved.Devices)
    {
        d.Account = d.Account is { } x ? accounts[x.Email] : null;
        devices[d.Id] = d;
    }
    foreach (var (token, account) in saved.Sessions) sessions[token] = accounts[account.Email];
}
void Save() => File.WriteAllText(stateFile!,
    JsonSerializer.Serialize(new State([.. accounts.Values], [.. devices.Values], [.. sessions]), wire));

IResult Ok(object? data) => Results.Json(new Dictionary<string, object?> { ["data"] = data }, wire);
IResult Fail(int status, string code, string reason) =>
    Results.Json(new { error = code, reason }, wire, statusCode: status);
string Random64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));
string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string? Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is { } h &&
    h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
Dev Me(HttpContext c) => (Dev)c.Items["device"]!;
bool IsPlus(Dev d) => d.Plus || d.Account?.Plus == true;
Place CountryOf(string id) => catalog.Countries.First(k => k.Id == id);
bool Locked(Place country, Dev d) => country.Plus && !IsPlus(d);
bool Enrolled(Dev d) => DateTimeOffset.UtcNow - d.Created >= enrolAfter;

// The servers speaking one of the filter's protocols; no filter means every protocol.
IEnumerable<Server> Speaking(HttpContext c)
{
    var filter = c.Request.Query["filter"].ToString();
    if (filter.Length == 0) return catalog.Servers;
    var wanted = filter.Split(',').Select(Protocols.Parse).OfType<Protocol>().Select(p => p.ToString()).ToHashSet();
    return catalog.Servers.Where(s => wanted.Contains(s.Protocol));
}

// relations=country,city embeds the server's country and city.
Server Related(Server s, HttpContext c)
{
    var rel = c.Request.Query["relations"].ToString().Split(',');
    var country = CountryOf(s.CountryId);
    var city = catalog.Cities.First(x => x.Id == s.CityId);
    return s with
    {
        Country = rel.Contains("country") ? new ServerCountry(country.Id, country.Name, country.Code) : null,
        City = rel.Contains("city") ? new ServerCity(city.Id, city.CountryId, city.Name) : null,
    };
}

int Int(HttpContext c, string name, int fallback) => int.TryParse(c.Request.Query[name], out var v) ? v : fallback;

Subscription SubscriptionOf(Dev d) => new(IsPlus(d), d.Account?.Plus == true, d.Plus
    ? [new StoreSubscription(d.Id, "test", "dortevo", "ACTIVE", null, false, "")]
    : []);
User UserOf(Account a) => new(a.Id, a.Email, "", a.SupportCode);
AppDevice AppDeviceOf(Dev d, Dev me) => new(d.Id, d.Name, d == me, IsPlus(d), d.Seen, d.Created);
// A device the caller may act on: itself, or another device on its account.
Dev? Reach(Dev me, string id) => devices.GetValueOrDefault(id) is { } d &&
    (d == me || (me.Account != null && d.Account == me.Account)) ? d : null;

// The three services share the base address; the final-point header picks one.
app.Use(async (c, next) =>
{
    var service = c.Request.Headers[ApiTransport.FinalPointHeader].ToString();
    if (service == "dortevo") c.Request.Path = new PathString("/app") + c.Request.Path;
    else if (service == "account") c.Request.Path = new PathString("/account") + c.Request.Path;
    else if (service.Length > 0)
    {
        await Fail(404, "notFound", $"no service {service}").ExecuteAsync(c);
        return;
    }
    await gate.WaitAsync();
    try
    {
        await next(c);
        if (stateFile is not null && !HttpMethods.IsGet(c.Request.Method)) Save();
    }
    finally { gate.Release(); }
});
app.UseRouting();

async ValueTask<object?> NeedDevice(EndpointFilterInvocationContext f, EndpointFilterDelegate next)
{
    var token = f.HttpContext.Request.Headers[ApiTransport.DeviceTokenHeader].ToString();
    var d = token.Length > 0 ? devices.Values.FirstOrDefault(x => x.Token == token) : null;
    if (d is null) return Fail(401, "unauthorized", "unknown device token");
    d.Seen = DateTimeOffset.UtcNow;
    f.HttpContext.Items["device"] = d;
    return await next(f);
}

// ---- .SDK ----

app.MapGet("/health", () => Ok(new { status = "OK" }));

app.MapPost("/device", (RegisterBody b) =>
{
    if (b.AppToken != appToken) return Fail(403, "appInactive", "unknown app token");
    if (string.IsNullOrEmpty(b.Platform)) return Fail(400, "badRequest", "platform is required");
    var d = new Dev(Guid.NewGuid().ToString(), Base64Url(RandomNumberGenerator.GetBytes(32)), b.Platform);
    devices[d.Id] = d;
    log.LogInformation("registered device {Id} ({Platform})", d.Id, d.Platform);
    return Ok(new Device(d.Id, d.Token, d.Platform, false, Enrolled(d)));
});

var sdk = app.MapGroup("/").AddEndpointFilter(NeedDevice);

// The server's copy carries no token.
sdk.MapGet("/device", (HttpContext c) => Ok(new Device(Me(c).Id, "", Me(c).Platform, false, Enrolled(Me(c)))));

sdk.MapGet("/country", (HttpContext c) =>
{
    var d = Me(c);
    var withLocked = c.Request.Query["locked"] == "true";
    var servers = Speaking(c).ToList();
    return Ok(catalog.Countries
        .Where(k => withLocked || !Locked(k, d))
        .Select(k => (k, s: servers.Where(s => s.CountryId == k.Id).ToList()))
        .Where(x => x.s.Count > 0)
        .Select(x => new Country(x.k.Id, x.k.Name, x.k.Code, x.s.Count(s => s.IsAvailable), Locked(x.k, d)))
        .OrderBy(k => k.Name).ToList());
});

sdk.MapGet("/country/{id}/city", (string id, HttpContext c) =>
{
    if (catalog.Countries.All(k => k.Id != id)) return Fail(404, "notFound", $"no country {id}");
    var servers = Speaking(c).ToList();
    return Ok(catalog.Cities.Where(x => x.CountryId == id)
        .Select(x => (x, s: servers.Where(s => s.CityId == x.Id).ToList()))
        .Where(x => x.s.Count > 0)
        .Select(x => new City(x.x.Id, id, x.x.Name, x.s.Count(s => s.IsAvailable)))
        .OrderBy(x => x.Name).ToList());
});

sdk.MapGet("/city/{id}/servers", (string id, HttpContext c) =>
    catalog.Cities.All(x => x.Id != id) ? Fail(404, "notFound", $"no city {id}")
    : Ok(Speaking(c).Where(s => s.CityId == id).OrderBy(s => s.Load).ThenBy(s => s.Id)
        .Take(Int(c, "limit", 100)).Select(s => Related(s, c)).ToList()));

// Like /country without locked=true, the whole list leaves out what the device may not use.
sdk.MapGet("/servers", (HttpContext c) =>
    Ok(Speaking(c).Where(s => !Locked(CountryOf(s.CountryId), Me(c))).OrderBy(s => s.Load).ThenBy(s => s.Id)
        .Skip(Int(c, "offset", 0)).Take(Int(c, "limit", 100)).Select(s => Related(s, c)).ToList()));

sdk.MapGet("/server/{id}", (string id, HttpContext c) =>
    catalog.Servers.FirstOrDefault(s => s.Id == id) is { } s ? Ok(Related(s, c)) : Fail(404, "notFound", $"no server {id}"));

// Rents a connection on the least-loaded available server in scope that speaks one of the
// filter's protocols. A Plus location is refused to a device without Plus; anywhere means the
// locations the device may use.
IResult Rent(HttpContext c, string? countryId, Func<Server, bool> inScope)
{
    var d = Me(c);
    if (!Enrolled(d)) return Fail(403, "deviceNotEnrolled", "the device is still being set up");
    if (countryId != null && Locked(CountryOf(countryId), d))
        return Fail(403, "serverInactive", "a DORTEVO Plus location; this device has no Plus");
    var server = Speaking(c).Where(s => s.IsAvailable && inScope(s) && !Locked(CountryOf(s.CountryId), d))
        .OrderBy(s => s.Load).FirstOrDefault();
    if (server is null) return Fail(404, "notFound", "no available server here speaks those protocols");
    var rental = new Rental(Guid.NewGuid().ToString(), d.Id, server.Id);
    rentals[rental.Id] = rental;
    var n = rentals.Count;
    var handshake = new ConnectionHandshake(
        new HandshakeRequest(Random64(32), Guid.NewGuid().ToString()),
        new HandshakeResponse([$"10.64.{n / 250 % 250}.{n % 250 + 2}/32"], Random64(32)));
    log.LogInformation("rented {Connection} on {Server} ({Protocol}) to {Device}", rental.Id, server.Id, server.Protocol, d.Id);
    return Ok(new Credentials(server.Id, server, server.Protocol, server.Network, rental.Id, handshake));
}

sdk.MapPost("/country/{id}/credentials", (string id, HttpContext c) =>
    catalog.Countries.Any(k => k.Id == id) ? Rent(c, id, s => s.CountryId == id) : Fail(404, "notFound", $"no country {id}"));

sdk.MapPost("/city/{id}/credentials", (string id, HttpContext c) =>
    catalog.Cities.FirstOrDefault(x => x.Id == id) is { } city
        ? Rent(c, city.CountryId, s => s.CityId == id) : Fail(404, "notFound", $"no city {id}"));

sdk.MapPost("/server/{id}/credentials", (string id, HttpContext c) =>
    catalog.Servers.FirstOrDefault(s => s.Id == id) is not { } server ? Fail(404, "notFound", $"no server {id}")
    : !server.IsAvailable ? Fail(409, "serverInactive", $"{id} takes no connections now")
    : Rent(c, server.CountryId, s => s.Id == id));

sdk.MapPost("/credentials", (HttpContext c) => Rent(c, null, _ => true));

sdk.MapPost("/connection/{id}", (string id, HttpContext c) =>
{
    if (!rentals.TryGetValue(id, out var rental) || rental.DeviceId != Me(c).Id)
        return Fail(404, "notFound", $"no connection {id}");
    log.LogInformation("confirmed {Connection}", id);
    var s = catalog.Servers.First(x => x.Id == rental.ServerId);
    var country = CountryOf(s.CountryId);
    var city = catalog.Cities.First(x => x.Id == s.CityId);
    return Ok(new IpInfo(s.Address, new IpInformation(city.Name, country.Name, country.Code, s.Latitude, s.Longitude)));
});

// While a device's newest connection is on a silent server, its lookups go unanswered.
sdk.MapGet("/ip", (HttpContext c) =>
{
    if (rentals.Values.LastOrDefault(r => r.DeviceId == Me(c).Id) is { } newest && silent.Contains(newest.ServerId))
        return Results.StatusCode(504);
    var remote = c.Connection.RemoteIpAddress;
    var ip = (remote is { IsIPv4MappedToIPv6: true } ? remote.MapToIPv4() : remote)?.ToString() ?? "";
    return Ok(catalog.Addresses.FirstOrDefault(x => x.Ip == ip) ?? new IpInfo(ip, null));
});

// ---- .APP (final-point: dortevo) ----

var appApi = app.MapGroup("/app").AddEndpointFilter(NeedDevice);

appApi.MapGet("/device", (HttpContext c) => Me(c) is { Account: { } account } me
    ? Ok(devices.Values.Where(d => d.Account == account).Select(d => AppDeviceOf(d, me)).ToList())
    : Fail(404, "notFound", "the device is not signed in"));

appApi.MapPut("/device/{id}", (string id, NameBody b, HttpContext c) =>
{
    if (Reach(Me(c), id) is not { } d) return Fail(404, "notFound", $"no device {id}");
    if (string.IsNullOrWhiteSpace(b.Name)) return Fail(400, "badRequest", "name is required");
    d.Name = b.Name;
    return Ok(AppDeviceOf(d, Me(c)));
});

appApi.MapGet("/device/{id}/subscription", (string id, HttpContext c) =>
    Reach(Me(c), id) is { } d ? Ok(SubscriptionOf(d)) : Fail(404, "notFound", $"no device {id}"));

// Re-checks at once; billing never takes a payment, so this reads the same state.
appApi.MapPost("/device/{id}/subscription/refresh", (string id, HttpContext c) =>
    Reach(Me(c), id) is { } d ? Ok(SubscriptionOf(d)) : Fail(404, "notFound", $"no device {id}"));

appApi.MapGet("/device/{id}/user", (string id, HttpContext c) =>
    Reach(Me(c), id) is { Account: { } account } ? Ok(UserOf(account)) : Fail(404, "notFound", "the device is not signed in"));

appApi.MapPost("/device/{id}/user", (string id, HttpContext c) =>
{
    var me = Me(c);
    if (id != me.Id) return Fail(404, "notFound", $"no device {id}");
    if (Bearer(c) is not { } token || !sessions.TryGetValue(token, out var account))
        return Fail(401, "unauthorized", "no valid session");
    me.Account = account;
    log.LogInformation("device {Id} signed in as {Email}", me.Id, account.Email);
    return Ok(UserOf(account));
});

appApi.MapDelete("/device/{id}/user", (string id, HttpContext c) =>
{
    if (Reach(Me(c), id) is not { } d) return Fail(404, "notFound", $"no device {id}");
    d.Account = null;
    return Ok(null);
});

// Deletes the account: its devices are signed out and its sessions end; the registrations stay.
appApi.MapDelete("/device/{id}", (string id, [FromBody] DeleteBody b, HttpContext c) =>
{
    var me = Me(c);
    if (id != me.Id || me.Account is not { } account) return Fail(404, "notFound", "the device is not signed in");
    if (!b.Account) return Fail(400, "badRequest", "only deleting with the account is offered");
    foreach (var d in devices.Values.Where(d => d.Account == account)) d.Account = null;
    foreach (var t in sessions.Where(s => s.Value == account).Select(s => s.Key).ToList()) sessions.Remove(t);
    accounts.Remove(account.Email);
    log.LogInformation("deleted account {Email}", account.Email);
    return Ok(null);
});

// ---- account (final-point: account) ----

app.MapPost("/account/auth/token", (TokenBody b, HttpContext c) =>
{
    // The code is spent by the first attempt, right or wrong.
    if (b.GrantType != "authorization_code" || b.Code is null || !grants.Remove(b.Code, out var g) || g.Expires < DateTimeOffset.UtcNow)
        return Fail(400, "invalid_grant", "unknown, used or expired code");
    if (b.ClientId != g.ClientId) return Fail(400, "invalid_client", "the code was issued to another client");
    if (b.RedirectUri != g.RedirectUri) return Fail(400, "invalid_grant", "redirect_uri differs from the authorization's");
    if (b.CodeVerifier is null || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(b.CodeVerifier))) != g.Challenge)
        return Fail(400, "invalid_grant", "code_verifier does not match the challenge");
    if (!accounts.TryGetValue(g.Email, out var account))
        accounts[g.Email] = account = new Account(g.Email);
    var token = Base64Url(RandomNumberGenerator.GetBytes(32));
    sessions[token] = account;
    // The device token, when sent, says which device the name is for.
    var device = c.Request.Headers[ApiTransport.DeviceTokenHeader].ToString();
    if (!string.IsNullOrWhiteSpace(b.DeviceName) && devices.Values.FirstOrDefault(d => d.Token == device) is { } d)
        d.Name = b.DeviceName;
    return Ok(new IssuedSession(token, DateTimeOffset.UtcNow.AddDays(30)));
});

app.MapPost("/account/auth/logout", (HttpContext c) =>
    Bearer(c) is { } token && sessions.Remove(token) ? Ok(null) : Fail(401, "unauthorized", "no valid session"));

app.MapGet("/account/plans", (string? product, string? country) =>
{
    if (product != "dortevo") return Fail(404, "notFound", $"no product {product}");
    var currency = catalog.Currencies.GetValueOrDefault(country?.ToUpperInvariant() ?? "") ?? catalog.Currencies["*"];
    return Ok(new
    {
        currency,
        plans = catalog.Plans.Select(p => p with { Prices = p.Prices.Where(x => x.Currency == currency).ToList() }).ToList(),
    });
});

// ---- pages the program opens in the browser (id.vendor.example) ----

// Signs in as login_hint (or the default account) and returns to the app with a one-time code.
app.MapGet("/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    string redirect = q["redirect_uri"].ToString(), challenge = q["code_challenge"].ToString();
    if (q["client_id"] != AccountApi.ClientId) return Results.Text($"unknown client_id {q["client_id"]}", statusCode: 400);
    if (redirect != MelsabexWeb.RedirectUri) return Results.Text($"redirect_uri {redirect} is not registered", statusCode: 400);
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || challenge.Length == 0)
        return Results.Text("an S256 code challenge and response_type=code are required", statusCode: 400);
    var code = Base64Url(RandomNumberGenerator.GetBytes(24));
    var email = q["login_hint"].ToString() is { Length: > 0 } hint ? hint : defaultEmail;
    grants[code] = new Grant(AccountApi.ClientId, redirect, challenge, email, DateTimeOffset.UtcNow.AddMinutes(10));
    return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
});

// The billing stand-in: it never takes a payment, so every checkout returns failed.
app.MapGet("/buy", (string? price, string? return_to) =>
{
    if (catalog.Plans.SelectMany(p => p.Prices).All(x => x.Id != price)) return Results.Text($"unknown price {price}", statusCode: 400);
    if (string.IsNullOrEmpty(return_to)) return Results.Text("return_to is required", statusCode: 400);
    return Results.Redirect(return_to + (return_to.Contains('?') ? "&" : "?") + "status=failed");
});

// ---- mirror list and download site ----

app.MapGet("/mirrors.json", () => Results.Json(new MirrorList(mirrors), wire));

app.MapGet("/dortevo/release.json", (HttpContext c) => releaseVersion is null || releaseArchive is null
    ? Results.NotFound()
    : Results.Json(new
    {
        version = releaseVersion,
        url = $"{c.Request.Scheme}://{c.Request.Host}/dortevo/{Path.GetFileName(releaseArchive)}",
    }, wire));

app.MapGet("/dortevo/{file}", (string file) => releaseArchive is not null && file == Path.GetFileName(releaseArchive)
    ? Results.File(releaseArchive, "application/octet-stream") : Results.NotFound());

// ---- test-only routes; the program never calls these ----

// Turns Plus on (or off with on=false) for a device, or for an account by user id or email.
app.MapPost("/test/plus", (string? device, string? user, bool? on) =>
{
    if (device is not null && devices.TryGetValue(device, out var d)) d.Plus = on ?? true;
    else if (user is not null && accounts.Values.FirstOrDefault(x => x.Id == user || x.Email == user) is { } account)
        account.Plus = on ?? true;
    else return Fail(404, "notFound", "no such device or account");
    log.LogInformation("test: plus {On} for {Who}", on ?? true, device ?? user);
    return Ok(new { plus = on ?? true });
});

app.MapPost("/test/mirrors", (MirrorList list) =>
{
    mirrors = list.Mirrors;
    return Ok(mirrors);
});

app.MapFallback(() => Fail(404, "notFound", "no such route"));

app.Run();

sealed record Place(string Id, string Name, string Code, bool Plus);
sealed record CatalogCity(string Id, string CountryId, string Name);
sealed record Catalog(List<Place> Countries, List<CatalogCity> Cities, List<Server> Servers, List<Plan> Plans,
    Dictionary<string, string> Currencies, List<IpInfo> Addresses);

sealed class Dev(string id, string token, string platform)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public string Platform { get; } = platform;
    public string Name { get; set; } = platform;
    public bool Plus { get; set; }
    public Account? Account { get; set; }
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Seen { get; set; } = DateTimeOffset.UtcNow;
}

sealed class Account(string email)
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Email { get; } = email;
    public string SupportCode { get; init; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    public bool Plus { get; set; }
}

// What DORTEVO_STUB_STATE's file holds; sessions are pairs, since the options rewrite dictionary keys.
sealed record State(List<Account> Accounts, List<Dev> Devices, List<KeyValuePair<string, Account>> Sessions);
sealed record Grant(string ClientId, string RedirectUri, string Challenge, string Email, DateTimeOffset Expires);
sealed record Rental(string Id, string DeviceId, string ServerId);
sealed record RegisterBody(string? AppToken, string? Platform);
sealed record NameBody(string? Name);
sealed record DeleteBody(bool Account);
sealed record TokenBody(string? GrantType, string? ClientId, string? Code, string? RedirectUri, string? CodeVerifier, string? DeviceName);
