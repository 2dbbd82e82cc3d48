using DORTEVO.Core.Models;

namespace DORTEVO.Core.Platform;

/// <summary>
/// A single hop to tunnel to. <paramref name="ServerId"/> is the uuid the
/// /vpn/connect body takes; <paramref name="Handshake"/> is what lets the
/// provider authorise the connection.
/// </summary>
public sealed record HopRequest(Protocol Protocol, string ServerId, ConnectionHandshake Handshake);

/// <summary>
/// NeedsPermission and NeedsSetup default to null, meaning the status asks for neither.
/// </summary>
public sealed record TunnelStatus(
    TunnelState State,
    IReadOnlyList<string> ServerIds,
    string? Message,
    string? NeedsPermission = null,
    string? NeedsSetup = null);

/// <summary>The privileged tunnel component.</summary>
public interface IVpnHelper : IAsyncDisposable
{
    /// <summary>
    /// Opens the tunnel with a single hop; further hops go through AddHopAsync, each call carrying
    /// its own DNS list.
    /// </summary>
    Task<TunnelStatus> ConnectAsync(
        HopRequest hop,
        IReadOnlyList<string> dns,
        CancellationToken ct = default);
    Task<TunnelStatus> AddHopAsync(HopRequest hop, IReadOnlyList<string> dns, CancellationToken ct = default);
    /// <summary>
    /// Takes no hop, so which one is dropped is left to the helper.
    /// </summary>
    Task<TunnelStatus> RemoveHopAsync(CancellationToken ct = default);
    Task<TunnelStatus> DisconnectAsync(CancellationToken ct = default);
    Task<TunnelStatus> StatusAsync(CancellationToken ct = default);

    /// <summary>(event, message) async messages from the tunnel.</summary>
    event EventHandler<(string Event, string Message)>? TunnelEvent;

    /// <summary>
    /// IsInstalled reports presence only. CheckReadyAsync and BypassAsync below complete at once by
    /// default, so a helper that doesn't override them reports ready and excludes no addresses.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// Check the component is present, and on permission-gated platforms that it has
    /// the permission WireGuard needs to reach the network at all. Running it without
    /// tells you nothing, so this is the only way to know before trying to connect.
    /// </summary>
    Task CheckReadyAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Stop <paramref name="addresses"/> being routed through the tunnel, and leave
    /// them to the underlying network. Applies to the connection in progress as much
    /// as to future ones.
    /// </summary>
    Task BypassAsync(IReadOnlyList<string> addresses, CancellationToken ct = default) =>
        Task.CompletedTask;
}

/// <summary>
/// Separate from the two server exceptions below: it concerns the component, not the servers
/// offered.
/// </summary>
public sealed class HelperUnavailableException(string message) : Exception(message);

/// <summary>
/// Thrown by a helper when the component build doesn't carry the protocol the server
/// list is using for this hop. The provider ports more protocols than this build does,
/// and a component without one of them can't reach whichever such servers are offered:
/// on the hop those servers need as the final one, but also on any hop they could
/// otherwise be picked for, since its response no longer follows an earlier one.
///
/// Matched by name over the protocol-handler boundary, so it lives Core-side and is
/// flagged there rather than looked for through the exception's own type.
/// </summary>
public sealed class UnusableServerException(string message) : Exception(message);

/// <summary>
/// A connection was asked for out of servers that all turned out unusable, and can't
/// use any of the ones the provider knows about. The in-tunnel server list cut to what
/// the component supports may still leave some that work there when the provider's own
/// pick doesn't, hence trying those first; this is what's thrown once every candidate
/// has been tried and failed that way.
/// </summary>
public sealed class NoUsableServerException(string message) : Exception(message);
