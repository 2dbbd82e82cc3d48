using System.Text.Json;
using DORTEVO.Core.Api;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Mirrors;

/// <summary>
/// Reads the newest mirror list from its own address, apart from the API, so it can be had while
/// the API endpoint itself is blocked.
/// </summary>
public static class MirrorBootstrap
{
    public const string ProductionUrl = "https://mirrors.vendor.example/mirrors.json";

    /// <summary>The bootstrap address; the API setting moves it beside the API.</summary>
    public static string Url => ActiveEndpoint.BaseOverride is { } api ? $"{api}/mirrors.json" : ProductionUrl;

    /// <summary>The list, or null (logged) when it can't be fetched or read.</summary>
    public static async Task<MirrorList?> FetchAsync(ILogger log, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = await http.GetStringAsync(Url, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<MirrorList>(body, ApiTransport.Json);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            log.LogWarning("mirrors: bootstrap fetch failed: {Error}", e.Message);
            return null;
        }
    }
}
