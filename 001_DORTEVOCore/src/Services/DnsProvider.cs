namespace DORTEVO.Core.Services;

/// <summary>The encrypted-DNS providers the settings offer.</summary>
public enum DnsProvider { Quad9, Cloudflare, Google, AdGuard }
