using System;
using System.IO;

namespace DORTEVO.App.Platform;

/// <summary>XDG directories and well-known file paths.</summary>
public static class AppPaths
{
    // True when the running executable lies under $SNAP.
    private static bool RunsFromSnap() =>
        Environment.GetEnvironmentVariable("SNAP")?.TrimEnd('/') is { Length: > 0 } root
        && Environment.ProcessPath is { } path
        && path.StartsWith(root + "/", StringComparison.Ordinal);

    /// <summary><c>/snap/&lt;instance&gt;/current</c>, or null outside a snap.</summary>
    public static string? SnapCurrentDirectory =>
        InSnap && SnapInstanceName is { } instance
            ? "/snap/" + instance + "/current"
            : null;

    /// <summary><c>SNAP_REVISION</c>, stamped by snapd on every process.</summary>
    public static string? SnapRevision =>
        InSnap ? NonEmpty(Environment.GetEnvironmentVariable("SNAP_REVISION")) : null;

    /// <summary><c>SNAP_USER_COMMON</c>, or null outside a snap.</summary>
    public static string? SnapUserCommon =>
        InSnap ? NonEmpty(Environment.GetEnvironmentVariable("SNAP_USER_COMMON")) : null;

    /// <summary><c>SNAP_INSTANCE_NAME</c>, falling back to <c>SNAP_NAME</c>.</summary>
    public static string? SnapInstanceName =>
        NonEmpty(Environment.GetEnvironmentVariable("SNAP_INSTANCE_NAME"))
        ?? NonEmpty(Environment.GetEnvironmentVariable("SNAP_NAME"));

    /// <summary>True once the <c>current</c> link beside <c>SNAP</c> stops
    /// pointing at the revision we were launched from, i.e. the running
    /// process is stale. Reads the link target rather than following it.</summary>
    public static bool SnapRefreshed
    {
        get
        {
            // Outside a snap SnapRevision is null, so this is always false there.
            if (SnapRevision is not { } revision
                || Environment.GetEnvironmentVariable("SNAP")?.TrimEnd('/') is not { Length: > 0 } snap)
                return false;
            try
            {
                // The current link sits beside the revision directory: SNAP=/snap/dortevo/123 gives
                // /snap/dortevo/current. LinkTarget is null when the path is not a link, and that
                // counts as not refreshed.
                var link = new FileInfo(Path.Combine(Path.GetDirectoryName(snap)!, "current")).LinkTarget;
                // Only the last segment of the target is compared, so a target of "124" against
                // revision "123" means refreshed. The trailing slash is trimmed so the name is not
                // empty.
                return link is not null && Path.GetFileName(link.TrimEnd('/')) != revision;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A link that cannot be read is treated as not refreshed, so the check never
                // throws to its caller.
                return false;
            }
        }
    }

    /// <summary>
    /// This is evaluated once per process. The environment and executable path are not re-read
    /// later.
    /// </summary>
    public static bool InSnap { get; } = RunsFromSnap();

    public static string ConfigDir
    {
        get
        {
            var baseDir = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var path = Path.Combine(
                string.IsNullOrEmpty(baseDir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                    : baseDir,
                "dortevo");
            // The directory is created on every access, so callers can write into it straight
            // away.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string RuntimeDir
    {
        get
        {
            var baseDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            var path = Path.Combine(
                string.IsNullOrEmpty(baseDir)
                    ? Path.Combine(Path.GetTempPath(), "dortevo-" + Environment.UserName)
                    : Path.Combine(baseDir, "dortevo"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string SettingsFile => Path.Combine(ConfigDir, "settings.json");
    public static string DeviceFile => Path.Combine(ConfigDir, "device.json");
    public static string AccountFile => Path.Combine(ConfigDir, "account.json");
    public static string SubscriptionFile => Path.Combine(ConfigDir, "subscription.json");
    public static string CacheFile => Path.Combine(ConfigDir, "cache.json");
    public static string MirrorsFile => Path.Combine(ConfigDir, "mirrors.json");

    /// <summary>Dropped here by the OS scheme handler for a running instance
    /// to pick up: the runtime directory under snap, the config directory
    /// otherwise.</summary>
    public static string DeepLinkHandoffFile =>
        Path.Combine(InSnap ? RuntimeDir : ConfigDir, "incoming-deeplink.txt");

    /// <summary>
    /// The lock sits in the runtime directory, so it is scoped to one user.
    /// </summary>
    public static string SingleInstanceLockFile => Path.Combine(RuntimeDir, "dortevo.lock");

    // The system service's runtime directory; the snap instance's /run directory under snap.
    public static string ServiceRuntimeDir =>
        InSnap && SnapInstanceName is { } instance
            ? "/run/snap." + instance
            : "/run/dortevo";

    public static string SystemSocketPath => Path.Combine(ServiceRuntimeDir, "dortevo.sock");
    public static string UserSocketPath => Path.Combine(RuntimeDir, "dortevo.sock");

    private static string? NonEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;
}
