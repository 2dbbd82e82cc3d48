namespace DORTEVO.Core.Mirrors;

/// <summary>
/// The endpoint API requests go to: the production endpoint, a REGULAR mirror, or an SNI_SPOOF
/// mirror with the SNI domain it is reached under. Value equality, so re-selecting the same
/// endpoint is no change.
/// </summary>
public sealed record ActiveEndpoint
{
    /// <summary>Points the production endpoint, and the mirror bootstrap beside it, at another
    /// base address.</summary>
    public const string ApiUrlVariable = "DORTEVO_API_URL";

    public const string ProductionUrl = "https://api.vendor.example";

    /// <summary>The production endpoint; read each time, so the setting can move it.</summary>
    public static ActiveEndpoint Default => new()
    {
        Mirror = new Mirror(MirrorTypes.Regular, BaseOverride ?? ProductionUrl, null),
    };

    /// <summary>The setting's base address, without a trailing slash; null when it's unset.</summary>
    internal static string? BaseOverride =>
        Environment.GetEnvironmentVariable(ApiUrlVariable) is { Length: > 0 } url ? url.TrimEnd('/') : null;

    public required Mirror Mirror { get; init; }

    /// <summary>The host an SNI_SPOOF mirror is addressed as; null otherwise.</summary>
    public string? SniDomain { get; init; }

    public bool IsSniSpoof => Mirror.Type == MirrorTypes.SniSpoof;

    /// <summary>
    /// SNI_SPOOF requests name the SNI domain and are dialled at the mirror's IP; the others go to
    /// the endpoint itself.
    /// </summary>
    public string BaseUrl => IsSniSpoof
        ? $"https://{SniDomain}"
        : Mirror.Endpoint.Contains("://", StringComparison.Ordinal) ? Mirror.Endpoint.TrimEnd('/') : $"https://{Mirror.Endpoint}";

    public string Host => new Uri(BaseUrl).Host;

    /// <summary>One cached client per key: the address, and for SNI_SPOOF the IP it is dialled at.</summary>
    public string CacheKey => IsSniSpoof ? $"{BaseUrl}@{Mirror.Endpoint}" : BaseUrl;
}
