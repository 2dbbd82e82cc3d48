using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using DORTEVO.Core.Models;
using DORTEVO.Core.Storage;

namespace DORTEVO.Core.Services;

/// <summary>
/// User preferences, and the current connection's settings. Changes apply
/// immediately; the file is a cache, not authoritative.
/// </summary>
public sealed partial class SettingsService(JsonFile<SettingsData> file) : ObservableObject
{
    /// <summary>You can't send data to a proxy, so none of these are eligible as a terminal hop.</summary>
    public static readonly IReadOnlyList<Protocol> Obfuscated =
        [Protocol.V2RAY, Protocol.XRAY, Protocol.AMNEZIAWG, Protocol.HYSTERIA2];

    [ObservableProperty] private SettingsData _data = new();

    /// <summary>The protocols a connection may use: the chosen ones, narrowed to the obfuscated
    /// ones while Advanced Obfuscation is on, or every obfuscated one when none was chosen.</summary>
    public IReadOnlyList<Protocol> ConnectProtocols =>
        !Data.AdvancedObfuscation ? Data.Protocols
        : Data.Protocols.Where(Obfuscated.Contains).ToList() is { Count: > 0 } narrowed ? narrowed : Obfuscated;

    /// <summary>Edits attempted before load finished, replayed over what was read.</summary>
    private readonly List<Func<SettingsData, SettingsData>> _beforeLoad = [];
    private bool _loaded;

    public async Task LoadAsync()
    {
        SettingsData? loaded = await file.LoadAsync();
        // With no file, Data keeps the defaults that pre-load edits were already applied to.
        if (loaded != null)
        {
            // A logout's "clear everything" can leave these collections zeroed while a
            // request is still in flight, and a save can follow behind that. Restore the
            // default rather than letting the user run without any settings at all.
            var protocols = loaded.Protocols.Distinct().ToList();
            loaded = loaded with
            {
                Protocols = protocols.Count > 0 ? protocols : [.. Models.Protocols.Default],
                // A shared file, or a value from a later build, can carry a provider this
                // one doesn't know. Take the default rather than running with one that
                // matches no server list.
                Dns = Enum.IsDefined(loaded.Dns) ? loaded.Dns : DnsProvider.Quad9,
            };
            // Replay in arrival order on top of the repaired file, so a choice made while loading
            // wins over the stored value instead of being overwritten by it.
            foreach (var change in _beforeLoad) loaded = change(loaded);
            Data = loaded;
        }

        // An edit that arrived before the read could have written an older file first.
        if (_beforeLoad.Count > 0) _ = file.SaveAsync(Data);
        // Cleared before _loaded is set; from here on Update saves directly instead of queueing.
        _beforeLoad.Clear();
        _loaded = true;
    }

    public void Update(Func<SettingsData, SettingsData> change)
    {
        // Keep the edit rather than dropping it, and replay it once the file is read,
        // but keep it in memory now so the control reads back what was chosen.
        if (!_loaded)
        {
            _beforeLoad.Add(change);
            Data = change(Data);
            return;
        }

        Data = change(Data);
        _ = file.SaveAsync(Data);
    }

    /// <summary>
    /// Quad9, and any value not matched above, uses the last pair.
    /// </summary>
    public IReadOnlyList<string> DnsServers => Data.Dns switch
    {
        DnsProvider.Cloudflare => ["1.1.1.1", "1.0.0.1"],
        DnsProvider.Google => ["8.8.8.8", "8.8.4.4"],
        DnsProvider.AdGuard => ["94.140.14.14", "94.140.15.15"],
        _ => ["9.9.9.9", "149.112.112.112"],
    };

    public void RememberLocation(RecentLocation location)
    {
        // Drop any entry for the same target before prepending, so it moves to the front rather
        // than appearing twice; with five entries, a new target pushes out the oldest. Worked out
        // inside the edit, so one replayed after loading starts from the stored list.
        Update(d => d with
        {
            Recent = d.Recent
                .Where(r => r.Target != location.Target)
                .Prepend(location)
                .Take(5)
                .ToList()
        });
    }

}
