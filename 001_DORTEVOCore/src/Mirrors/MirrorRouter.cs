using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DORTEVO.Core.Models;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Mirrors;

/// <summary>
/// Single owner of the active API base URL. Tries the default production endpoint
/// first, falls through to the mirror list on failure. Once it picks a winner,
/// sticks with it -- no per-request reprobing. Callers should subscribe to <see cref="Changed"/>
/// so HttpClient-holding services can rebuild.
/// </summary>
public sealed class MirrorRouter : IMirrorRouter, IDisposable
{
    /// <summary>
    /// Falls back to a no-op logger, so the class works without one and every log call below can
    /// run unconditionally.
    /// </summary>
    private readonly ILogger<MirrorRouter> _log;

    public MirrorRouter(ILogger<MirrorRouter>? log = null)
    {
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MirrorRouter>.Instance;
    }

    // When set, the regular connect path reuses previously resolved IPv4 addresses
    // instead of resolving the host again.
    private volatile bool _useKnown;

    /// <summary>
    /// Replaced wholesale under _swapLock by SetMirrors and never changed in place, so a copy taken
    /// under the lock is stable.
    /// </summary>
    private List<Mirror> _mirrors = new();

    private ActiveEndpoint _current = ActiveEndpoint.Default;

    private readonly object _swapLock = new();

    /// <summary>
    /// Maps a host to the IPv4 addresses from its last fresh lookup. It is case-insensitive because
    /// host names are, and only the regular connect path writes to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPAddress[]> _known = new(StringComparer.OrdinalIgnoreCase);

    public ActiveEndpoint Current
    {
        get { lock (_swapLock) return _current; }
    }

    public event EventHandler<ActiveEndpoint>? Changed;

    /// <summary>
    /// Replace the mirror snapshot we'll fall through on. Doesn't change which endpoint
    /// is currently active -- call <see cref="ReevaluateAsync"/> to actually probe and
    /// maybe switch.
    /// </summary>
    public void SetMirrors(IReadOnlyList<Mirror> mirrors)
    {
        // Copied, so later changes to the caller's list don't reach probing.
        lock (_swapLock) _mirrors = mirrors.ToList();
    }

    /// <summary>
    /// One cached client per CacheKey, so repeated calls for the same endpoint share a connection
    /// pool.
    /// </summary>
    public HttpClient GetActiveClient() => GetOrCreateClient(Current);

    /// <summary>
    /// Build a brand-new HttpClient for the current endpoint, bypassing the cache, so
    /// each attempt forces a fresh TCP+TLS handshake instead of riding a pooled
    /// connection. Caller owns disposal.
    /// </summary>
    public HttpClient CreateFreshClient() => BuildClient(Current, freshSocket: true, log: _log);

    /// <summary>
    /// IP(s) the active endpoint should be dialed at -- for SNI_SPOOF this is the single
    /// endpoint IP from the snapshot. Otherwise the cached DNS answers for the host,
    /// or empty if none are cached.
    /// </summary>
    public IReadOnlyList<IPAddress> ActiveAddresses()
    {
        var ep = Current;
        if (ep.IsSniSpoof)
        {
            // A non-IP endpoint yields an empty list here, while BuildClient throws for the same
            // value.
            return IPAddress.TryParse(ep.Mirror.Endpoint, out var ip)
                ? new[] { ip }
                : Array.Empty<IPAddress>();
        }
        // Empty until a regular connect to this host has completed a fresh DNS lookup.
        return _known.TryGetValue(ep.Host, out var arr) ? arr : Array.Empty<IPAddress>();
    }

    public bool UseKnownAddresses
    {
        get => _useKnown;
        set => _useKnown = value;
    }

    /// <summary>
    /// Walk default, then the mirror snapshot in order, setting Current to the first
    /// that returns <c>{"data":{"status":"OK"}}</c> on /health. If nothing responds, leave
    /// Current untouched (the caller will retry with backoff).
    /// </summary>
    public async Task ReevaluateAsync(CancellationToken ct = default)
    {
        List<Mirror> snapshot;
        // Copied under the lock so a concurrent SetMirrors can't change the list mid-walk.
        lock (_swapLock) snapshot = _mirrors.ToList();

        // 1. Try default first. This is the production endpoint and wins whenever it's reachable.
        if (await IsHealthyAsync(ActiveEndpoint.Default, ct).ConfigureAwait(false))
        {
            SwitchTo(ActiveEndpoint.Default);
            return;
        }

        // 2. Walk the snapshot. REGULAR mirrors are probed as-is; SNI_SPOOF mirrors are
        //    probed once per available SNI option.
        foreach (var mirror in snapshot)
        {
            // Checked between probes as well, because each probe can otherwise take up to its 5 s
            // cap.
            ct.ThrowIfCancellationRequested();
            switch (mirror.Type)
            {
                case MirrorTypes.Regular:
                {
                    var ep = new ActiveEndpoint { Mirror = mirror };
                    if (await IsHealthyAsync(ep, ct).ConfigureAwait(false)) { SwitchTo(ep); return; }
                    break;
                }
                case MirrorTypes.SniSpoof:
                {
                    var opts = mirror.AvailableSniOptions;
                    // An SNI_SPOOF mirror without options is skipped, not probed.
                    if (opts is null || opts.Count == 0) break;
                    foreach (var sni in opts)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The same mirror is tried once per SNI value, in list order, and the
                        // first passing value wins.
                        var ep = new ActiveEndpoint { Mirror = mirror, SniDomain = sni };
                        if (await IsHealthyAsync(ep, ct).ConfigureAwait(false)) { SwitchTo(ep); return; }
                    }
                    break;
                }
            }
        }
        // Current is left unchanged and Changed is not raised.
        _log.LogWarning("MirrorRouter: no healthy endpoint after probing default + {Count} mirrors", snapshot.Count);
    }

    /// <summary>One-shot health probe -- no retries. Returns true if /health returns
    /// {"data":{"status":"OK"}} on this endpoint.</summary>
    private async Task<bool> IsHealthyAsync(ActiveEndpoint endpoint, CancellationToken ct)
    {
        _log.LogInformation("MirrorRouter: probing {Endpoint}", endpoint.CacheKey);

        try
        {
            // Probing through the cached client means the winning endpoint already has a pooled
            // connection when callers ask for it.
            var client = GetOrCreateClient(endpoint);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps each probe, including the body read, at 5 s regardless of the 8 s connect or 60
            // s request timeouts. For example, default plus 3 failing mirrors gives up after about
            // 20 s.
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var resp = await client.GetAsync("/health", cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogInformation("MirrorRouter: {Endpoint} -> HTTP {Status}", endpoint.CacheKey, (int)resp.StatusCode);
                return false;
            }
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("data", out var data)
                    && data.TryGetProperty("status", out var st)
                    && string.Equals(st.GetString(), "OK", StringComparison.Ordinal))
                {
                    _log.LogInformation("MirrorRouter: {Endpoint} -> OK", endpoint.CacheKey);
                    return true;
                }
                // Truncated to 160 characters so a large error page doesn't flood the log.
                var peek = body.Length > 160 ? body.Substring(0, 160) + "…" : body;
                _log.LogInformation("MirrorRouter: {Endpoint} -> body missing data.status==OK; got: {Body}", endpoint.CacheKey, peek);
                return false;
            }
            catch (System.Text.Json.JsonException)
            {
                var peek = body.Length > 160 ? body.Substring(0, 160) + "…" : body;
                _log.LogInformation("MirrorRouter: {Endpoint} -> non-JSON body: {Body}", endpoint.CacheKey, peek);
                return false;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // Surface the deep inner exception so failures (SSL handshake, DNS, etc.) are
            // diagnosable without guessing. The HttpRequestException wrapper
            // hides the actual cause unless we walk InnerException.
            var deep = e;
            while (deep.InnerException is not null) deep = deep.InnerException;
            _log.LogInformation("MirrorRouter: {Endpoint} -> {Error} ({Type})", endpoint.CacheKey, deep.Message, deep.GetType().Name);
            return false;
        }
    }

    private void SwitchTo(ActiveEndpoint endpoint)
    {
        bool changed;
        lock (_swapLock)
        {
            // Compared before overwriting so Changed fires only when ActiveEndpoint's != reports a
            // difference. Re-selecting the current endpoint stays silent.
            changed = _current != endpoint;
            _current = endpoint;
        }
        if (changed)
        {
            _log.LogInformation("MirrorRouter: active endpoint -> {Endpoint}", endpoint.CacheKey);
            // Raised after leaving the lock, so handlers don't run while _swapLock is held.
            Changed?.Invoke(this, endpoint);
        }
    }

    // Each cached client owns its own SocketsHttpHandler, and therefore its own
    // connection pool -- closing one (e.g. on a network-change reset) can't tear
    // sockets out from under a concurrent request that's still using the other.
    private readonly ConcurrentDictionary<string, Lazy<HttpClient>> _clients = new();

    private HttpClient GetOrCreateClient(ActiveEndpoint endpoint)
    {
        // Lazy ensures that when two threads race in GetOrAdd, only the stored entry's factory
        // builds a client and handler. A build failure surfaces here and is caught by the probe.
        return _clients.GetOrAdd(endpoint.CacheKey, _ => new Lazy<HttpClient>(() => BuildClient(endpoint, freshSocket: false, log: _log))).Value;
    }

    /// <summary>
    /// Construct an <see cref="HttpClient"/> configured for the given endpoint.
    ///
    /// For the default and REGULAR endpoints the connect callback resolves the host
    /// via DNS (or reuses cached addresses when <see cref="UseKnownAddresses"/> is set)
    /// and connects directly.
    ///
    /// For SNI_SPOOF endpoints we dial the mirror's IP directly and run TLS with
    /// <c>SslClientAuthenticationOptions.TargetHost</c> set to the request host; the
    /// server certificate is validated against the pinned root CA by
    /// <see cref="RootCaValidator"/>.
    /// </summary>
    private HttpClient BuildClient(ActiveEndpoint endpoint, bool freshSocket, ILogger? log)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            // freshSocket disables the 2-minute connection-lifetime pooling so a
            // network-transport probe forces a new TCP+TLS handshake on every attempt.
            PooledConnectionLifetime = freshSocket ? TimeSpan.Zero : TimeSpan.FromMinutes(2),
            UseProxy = false,
            Proxy = null,
        };

        if (endpoint.IsSniSpoof)
        {
            // Checked while building the client, so in a probe a bad endpoint counts as unhealthy
            // instead of failing on each connect.
            if (!IPAddress.TryParse(endpoint.Mirror.Endpoint, out var ip))
                throw new InvalidOperationException(
                    "SNI_SPOOF mirror endpoint isn't an IP: " + endpoint.Mirror.Endpoint);

            handler.ConnectCallback = async (ctx, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                Stream inner;
                try
                {
                    // Only the address is replaced by the mirror IP. The port still comes from the
                    // request URI.
                    await socket.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                    // The stream owns the socket from here on. Before this point the catch must
                    // dispose the socket itself.
                    inner = new NetworkStream(socket, ownsSocket: true);
                }
                catch
                { socket.Dispose(); throw; }

                // The SslStream owns the NetworkStream, so disposing it on a failed handshake also
                // closes the socket.
                SslStream ssl = new(inner, leaveInnerStreamOpen: false);
                try
                {
                    // TargetHost is the request host, so the TLS server name differs from the IP
                    // actually dialed. Only TLS 1.2 and 1.3 are offered.
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = ctx.DnsEndPoint.Host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        RemoteCertificateValidationCallback = (_, cert, chain, _) =>
                            RootCaValidator.Validate(cert as X509Certificate2, chain, log),
                    }, ct).ConfigureAwait(false);
                }
                catch
                { ssl.Dispose(); throw; }
                return ssl;
            };
        }
        else
        {
            // Direct connect to the host that HttpClient parsed from the BaseAddress.
            handler.ConnectCallback = async (ctx, ct) =>
            {
                var host = ctx.DnsEndPoint.Host;
                // Cached addresses are used only when UseKnownAddresses is on and this host
                // already has an entry. Otherwise DNS is queried.
                IPAddress[]? known = _useKnown && _known.TryGetValue(host, out var k) ? k : null;

                var addresses = known ?? await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);

                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    // Tries the resolved addresses in turn until one connects.
                    await socket.ConnectAsync(addresses, ctx.DnsEndPoint.Port, ct).ConfigureAwait(false);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }

                // Remember the IPv4 answers that just connected so a _useKnown rebuild can reuse them.
                if (known is null)
                {
                    // Only fresh lookups are stored, and only their IPv4 entries. If the answer
                    // has no IPv4 address, the previous entry is kept.
                    var v4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                    if (v4 is { Length: > 0 }) _known[host] = v4;
                }

                return new NetworkStream(socket, ownsSocket: true);
            };
        }

        // The 60 s whole-request timeout applies to normal calls. Probes cancel earlier through
        // their own token.
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(endpoint.BaseUrl),
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    /// <summary>
    /// Drop and recreate HttpClients so we don't keep dialing through a stale route.
    /// The fresh connection reuses the current active endpoint.
    /// </summary>
    public void ResetConnections()
    {
        // Snapshot + clear the cache -- any request that grabbed a client before this
        // point keeps using it, and the next GetOrCreateClient builds a fresh one. The
        // snapshot is disposed after a grace period so those stragglers aren't torn out
        // from under a live stream.
        var old = _clients.ToArray();
        // Only keys in the snapshot are removed, so a client added after ToArray stays cached and
        // is not disposed.
        foreach (var (k, _) in old) _clients.TryRemove(k, out _);
        // Disposal waits 30 s. Entries whose client was never created are skipped, so disposal
        // doesn't build one just to close it.
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ =>
        {
            foreach (var (_, v) in old) if (v.IsValueCreated) v.Value.Dispose();
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        // Only created clients are disposed. Clients already handed to ResetConnections are
        // disposed by its own delayed task.
        foreach (var lazy in _clients.Values)
            if (lazy.IsValueCreated) lazy.Value.Dispose();
        _clients.Clear();
    }
}
