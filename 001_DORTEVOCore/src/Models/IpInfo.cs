namespace DORTEVO.Core.Models;

/// <summary>A public IP address and where it is — what <c>/ip</c> and a confirmed connection
/// return.</summary>
public sealed record IpInfo(string Ip, IpInformation? Information);

/// <summary>
/// The place an address is located in. Either coordinate may be missing, and then no pin is
/// drawn for it.
/// </summary>
public sealed record IpInformation(string? City, string? Country, string? CountryCode,
    double? Latitude, double? Longitude);
