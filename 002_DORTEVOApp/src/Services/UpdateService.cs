using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using DORTEVO.App.Platform;
using Microsoft.Extensions.Logging;

namespace DORTEVO.App.Services;

/// <summary>
/// Reads the release feed on the download site shortly after start, then every few hours, and
/// offers a newer version that wasn't skipped. Inside a snap it offers nothing: snapd updates the
/// snap, and <see cref="SnapRefresh"/> takes over.
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    /// <summary>Points the download site at another base address, such as a stand-in.</summary>
    public const string DownloadsVariable = "DORTEVO_DOWNLOADS_URL";

    private static string FeedUrl =>
        (Environment.GetEnvironmentVariable(DownloadsVariable) is { Length: > 0 } url ? url.TrimEnd('/') : "https://downloads.example")
        + "/dortevo/release.json";

    private static string SkipFile => Path.Combine(AppPaths.ConfigDir, "update-skipped.txt");

    private readonly ILogger<UpdateService> _log;
    private readonly Timer? _timer;

    public UpdateService(ILogger<UpdateService> log)
    {
        _log = log;
        if (!AppPaths.InSnap)
            _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(6));
    }

    public event EventHandler<UpdateInfo>? UpdateAvailable;

    /// <summary>Remembers a skipped version, so it isn't offered again.</summary>
    public static void Dismiss(string version) => File.WriteAllText(SkipFile, version);

    public async Task CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var info = await http.GetFromJsonAsync<UpdateInfo>(FeedUrl, JsonSerializerOptions.Web);
            var skipped = File.Exists(SkipFile) ? File.ReadAllText(SkipFile).Trim() : null;
            // Only a version newer than this one, and not the skipped one, is offered.
            if (info is not null && info.Version != skipped && Version.TryParse(info.Version, out var offered)
                && Version.TryParse(LinuxPlatform.RunningVersion, out var running) && offered > running)
            {
                _log.LogInformation("update: {Version} is available", info.Version);
                UpdateAvailable?.Invoke(this, info);
            }
        }
        catch (Exception e)
        {
            _log.LogInformation("update: check failed: {Error}", e.Message);
        }
    }

    public async Task<bool> DownloadAndInstallAsync(UpdateInfo info)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var archive = await http.GetByteArrayAsync(info.Url);
            using var gzip = new GZipStream(new MemoryStream(archive), CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gzip, AppContext.BaseDirectory, overwriteFiles: true);
            _log.LogInformation("update: {Version} installed", info.Version);
            return true;
        }
        catch (Exception e)
        {
            _log.LogWarning("update: install failed: {Error}", e.Message);
            return false;
        }
    }

    public void Dispose() => _timer?.Dispose();
}
