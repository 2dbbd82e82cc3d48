/*
 * Holds the customer's saved preferences; unset properties take their type's default, while the
 * protocol list, the tray option and the recent list start with the values given here.
 */
namespace DORTEVO.Core.Services;

using DORTEVO.Core.Models;

/* The customer's preferences as they are written to disk. */
public sealed record SettingsData
{
    /// <summary>
    /// ToList gives each instance its own copy, so editing this list leaves Protocols.Default
    /// unchanged.
    /// </summary>
    public List<Protocol> Protocols { get; init; } = DORTEVO.Core.Models.Protocols.Default.ToList();

    public DnsProvider Dns { get; init; }

    public bool AdvancedObfuscation { get; init; }

    public ReconnectPolicy Reconnect { get; init; }

    public bool ConnectOnLaunch { get; init; }

    public bool KeepInTray { get; init; } = true;

    public AppTheme Theme { get; init; }

    public bool WelcomeSeen { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<RecentLocation> Recent { get; init; } = new();
}
