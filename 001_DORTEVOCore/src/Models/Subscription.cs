namespace DORTEVO.Core.Models;

/// <summary>This device's Plus state — <c>Account.subscription</c>. AccountPlus is the cross-device (web) entitlement.</summary>
public sealed record Subscription(bool IsPlus, bool AccountPlus, IReadOnlyList<StoreSubscription> StoreSubscriptions)
{
    /// <summary>
    /// Not Plus on this device or the account, with an empty list of store subscriptions rather
    /// than null.
    /// </summary>
    public static readonly Subscription Free = new(false, false, Array.Empty<StoreSubscription>());
}
