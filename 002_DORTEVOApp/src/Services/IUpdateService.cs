namespace DORTEVO.App.Services;

/// <summary>A newer release: its version and the archive it ships in.</summary>
public sealed record UpdateInfo(string Version, string Url);

/// <summary>What the update dialog answers.</summary>
public enum UpdateChoice { Install, Later, SkipVersion }

/// <summary>Finds newer releases and installs them over the running program.</summary>
public interface IUpdateService
{
    /// <summary>A newer version that wasn't skipped; may be raised on any thread.</summary>
    event EventHandler<UpdateInfo> UpdateAvailable;

    /// <summary>True once the release is unpacked over the program's folder.</summary>
    Task<bool> DownloadAndInstallAsync(UpdateInfo info);
}
