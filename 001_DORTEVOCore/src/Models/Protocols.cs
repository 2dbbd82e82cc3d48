namespace DORTEVO.Core.Models;

/// <summary>
/// Helpers for the protocols this client can speak. The remote catalog decides which protocols a device
/// <em>may</em> request, this enum is only the protocols it <em>can</em>.
/// </summary>
public static class Protocols
{
    /// <summary>
    /// Names for showing to people, not for the filter. Hysteria 2 uses a no-break space so the
    /// name never wraps between its two words. A protocol without its own name falls back to its
    /// enum member name.
    /// </summary>
    public static string DisplayName(this Protocol p) => p switch
    {
        Protocol.WIREGUARD => "WireGuard",
        Protocol.V2RAY => "V2Ray",
        Protocol.XRAY => "XRay",
        Protocol.AMNEZIAWG => "AmneziaWG",
        Protocol.HYSTERIA2 => "Hysteria\u00A02",
        _ => p.ToString(),
    };

    /// <summary>
    /// One-line blurb for the picker. A protocol without its own text gets an empty string, not its
    /// name.
    /// </summary>
    public static string Description(this Protocol p) => p switch
    {
        Protocol.WIREGUARD => "Fast and audited. Best for everyday use.",
        Protocol.V2RAY => "Slips past deep packet inspection.",
        Protocol.XRAY => "V2Ray-compatible, stealthier transports.",
        Protocol.AMNEZIAWG => "WireGuard that resists blocking.",
        Protocol.HYSTERIA2 => "QUIC-based. Fast on lossy links.",
        _ => "",
    };

    /// <summary>Every protocol this client can speak, in the order the picker shows them.</summary>
    public static readonly IReadOnlyList<Protocol> All = new[]
    {
        Protocol.WIREGUARD, Protocol.V2RAY, Protocol.XRAY, Protocol.AMNEZIAWG, Protocol.HYSTERIA2,
    };

    /// <summary>Starting preference: the two protocols this client is most confident in on its own.</summary>
    public static readonly IReadOnlyList<Protocol> Default = new[] { Protocol.WIREGUARD, Protocol.V2RAY };

    /// <summary>Comma-joined protocol names for <c>SessionPayload.protocolFilter</c>, each protocol once.</summary>
    public static string Filter(IEnumerable<Protocol> protocols) =>
        string.Join(',', protocols.Distinct());

    /// <summary>Inverse of <see cref="Filter"/>'s names, case-insensitive. Null if unrecognized.</summary>
    public static Protocol? Parse(string? value) =>
        Enum.TryParse<Protocol>(value, ignoreCase: true, out var p) ? p : null;
}
