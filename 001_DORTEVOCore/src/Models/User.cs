namespace DORTEVO.Core.Models;

/// <summary>A MELSABEX ID — what carries balance, a plan and credentials across devices.</summary>
public sealed record User(
    string Id,
    string Email,
    string Name,
    /// <summary>The code support asks your ID for.</summary>
    string SupportCode,
    BillingCountry? Country = null)
{
    /// <summary>
    /// What to call this account. Shows the email rather than "MELSABEX ID" when there's
    /// no name, so two accounts never read as the same one.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? string.IsNullOrWhiteSpace(Email) ? "MELSABEX ID" : Email
        : Name;
}

/// <summary>A billing country as the provider lists it.</summary>
public sealed record BillingCountry(string Id, string Name, string Currency);

/// <summary>
/// One of the devices signed into a MELSABEX ID, whoever shows it, so the list
/// already includes this one.
/// </summary>
public sealed record AppDevice(
    string Id,
    string Name,
    bool IsCurrent,
    bool IsPlus,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset CreatedAt);
