namespace DORTEVO.Core.Services;

/// <summary>Where the subscribe flow stands.</summary>
public enum CheckoutState
{
    /// <summary>Nothing in flight.</summary>
    Idle,

    /// <summary>Browser opened to the hosted checkout, waiting for the redirect back.</summary>
    WaitingForBrowser,

    /// <summary>Redirect received, confirming the subscription.</summary>
    Confirming,

    /// <summary>Active.</summary>
    Succeeded,

    /// <summary>Timed out or not confirmed.</summary>
    Failed,
}
