namespace DORTEVO.App.Services;

/// <summary>A newer release: its version, the archive it ships in and the archive's SHA-256.</summary>
public sealed record UpdateInfo(string Version, string Url, string Sha256);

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
