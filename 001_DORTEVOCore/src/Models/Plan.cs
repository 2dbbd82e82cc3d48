namespace DORTEVO.Core.Models;

/// <summary>One plan in the store's catalog (<c>SubscriptionPlan</c>). Code identifies a tier, not a price.</summary>
public sealed record Plan(string Id, string Code, string Name, string Billing, IReadOnlyList<Price> Prices);
