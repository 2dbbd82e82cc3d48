namespace DORTEVO.Core.Models;

/// <summary>One store's membership of this device (mirrors DeviceSubscription — the store's per-install lifecycle).</summary>
public sealed record StoreSubscription(string DeviceId, string Store, string Product, string Status,
    DateTimeOffset? ExpiresAt, bool AutoRenew, string ManagementUrl);
