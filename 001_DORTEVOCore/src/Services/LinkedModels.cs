using DORTEVO.Core.Models;

namespace DORTEVO.Core.Services;

/// <summary>
/// One end of a live connection: the server, its protocol and where it is.
/// </summary>
public sealed record HopInfo(
    string ServerId,
    string ServerName,
    Protocol Protocol,
    string CountryName,
    string CountryCode,
    string CityName,
    double Load,
    double Latitude,
    double Longitude)
{
    /// <summary>
    /// Where the server is: the country, followed by the city when there is one.
    /// </summary>
    public string Place => string.IsNullOrEmpty(CityName) ? CountryName : $"{CountryName} · {CityName}";

    /// <summary>
    /// This is computed on each read, like Place. It is not a positional member, so it plays no
    /// part in the record's equality.
    /// </summary>
    public string ProtocolName => Protocols.DisplayName(Protocol);
}

/// <summary>
/// What a connection looks like while it is up — its entry and exit, when it was opened, and
/// the locations behind them.
/// </summary>
public sealed record ActiveConnection(
    HopInfo Entry,
    HopInfo Exit,
    DateTimeOffset Since,
    RecentLocation? Location,
    RecentLocation? ExitLocation = null);
