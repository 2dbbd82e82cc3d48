/*
 * Keeps one running copy of the app by opening a lock file in the runtime folder with no sharing.
 * A second copy that cannot open it writes any deep link to a handoff file, touches a show
 * sentinel, and gets false back so it can exit. The first copy, once Watch is called, watches
 * those files; every event runs OnSentinel, which reads and deletes the handoff link under a lock,
 * passes it on, then asks for the window to be shown. Inside a snap only the sentinel is watched,
 * so a handoff link is taken on the next sentinel event.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Threading;

namespace DORTEVO.App.Services;

public static class SingleInstance
{
    /// <summary>
    /// Held open for the life of the process; with FileShare.None, any other open of the file fails
    /// with IOException.
    /// </summary>
    private static FileStream? _lock;

    public static string HandoffPath => Platform.AppPaths.DeepLinkHandoffFile;

    public static string ShowSentinelPath =>
        Path.Combine(Platform.AppPaths.RuntimeDir, "show.sentinel");

    public static bool TryAcquire(string? link)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(Platform.AppPaths.RuntimeDir);
            }
            else
            {
                // Owner-only permissions; the mode is set again afterwards in case the folder
                // already existed, and a failure there is ignored.
                Directory.CreateDirectory(Platform.AppPaths.RuntimeDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                try { File.SetUnixFileMode(Platform.AppPaths.RuntimeDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }
            }
            _lock = new FileStream(Platform.AppPaths.SingleInstanceLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Only an IOException counts as another copy holding the lock; other errors propagate.
            // The link is written before the sentinel so it is on disk when the sentinel event
            // arrives.
            if (link != null) HandoffDeepLink(link);
            SignalExistingInstance();
            return false;
        }
        return true;
    }

    public static void Watch(Action onShowRequested, Action<Uri>? onDeepLinkReceived = null) =>
        StartWatchLoop(onShowRequested, onDeepLinkReceived);

    public static void HandoffDeepLink(string url)
    {
        try
        {
            // Overwrites any earlier link; the last writer wins.
            File.WriteAllText(HandoffPath, url);
        }
        catch
        {
        }
    }

    private static void SignalExistingInstance()
    {
        try
        {
            Directory.CreateDirectory(Platform.AppPaths.RuntimeDir);
            // Writing the current time makes the content differ each time, so an existing sentinel
            // still raises Changed.
            File.WriteAllText(ShowSentinelPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }
        catch
        {
        }
    }

    private static FileSystemWatcher? _watcher;
    private static FileSystemWatcher? _handoffWatcher;
    private static System.Threading.CancellationTokenSource? _watchCts;

    private static readonly TimeSpan HandoffMaxAge = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Snap only: the last link taken and its write time, so the same handoff seen again is
    /// ignored.
    /// </summary>
    private static (DateTime At, string Link)? _lastHandoff;

    // Created and Changed fire on pool threads, often together; one of them takes the link.
    private static readonly object _consume = new();

    private static void StartWatchLoop(Action onShowRequested, Action<Uri>? onDeepLinkReceived)
    {
        Directory.CreateDirectory(Platform.AppPaths.RuntimeDir);
        _watchCts = new System.Threading.CancellationTokenSource();
        // Only the sentinel: the tunnel service's socket lives in the same folder.
        _watcher = new FileSystemWatcher(Platform.AppPaths.RuntimeDir)
        {
            Filter = Path.GetFileName(ShowSentinelPath),
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        _watcher.Created += (_, _) => OnSentinel(onShowRequested, onDeepLinkReceived);
        _watcher.Changed += (_, _) => OnSentinel(onShowRequested, onDeepLinkReceived);

        if (Platform.AppPaths.InSnap) return;

        var handoffWatcher = _handoffWatcher = new FileSystemWatcher(Platform.AppPaths.ConfigDir)
        {
            Filter = Path.GetFileName(HandoffPath),
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        handoffWatcher.Created += (_, _) => OnSentinel(onShowRequested, onDeepLinkReceived);
        handoffWatcher.Changed += (_, _) => OnSentinel(onShowRequested, onDeepLinkReceived);
    }

    private static void OnSentinel(Action onShowRequested, Action<Uri>? onDeepLinkReceived)
    {
        // The show callback runs outside the lock on every event, so one signal may call it more
        // than once; both callbacks run on the watcher's thread.
        lock (_consume) TryConsumeDeepLink(onDeepLinkReceived);
        try { onShowRequested(); } catch { }
    }

    private static void TryConsumeDeepLink(Action<Uri>? onDeepLinkReceived)
    {
        if (onDeepLinkReceived == null) return;
        var handoff = HandoffPath;
        if (!File.Exists(handoff)) return;
        try
        {
            // The write time is read before deletion, for the freshness check below.
            var written = File.GetLastWriteTimeUtc(handoff);
            var link = File.ReadAllText(handoff).Trim();
            // An empty handoff file is left in place rather than deleted: its writer has created it
            // but not yet written the link, and the next Changed event takes it.
            if (link.Length == 0) return;
            // Deleted before dispatch so that a later event for the same write finds no file at
            // the check above.
            File.Delete(handoff);
            if (Platform.AppPaths.InSnap)
            {
                // A link written 90 s ago is stale (more than 60 s), and so is one whose time and
                // text match the last handoff taken.
                var fresh = DateTime.UtcNow - written <= HandoffMaxAge && _lastHandoff != (written, link);
                if (!fresh)
                {
                    // Only the part before "?" is logged, so query parameters stay out of the
                    // trace.
                    Trace.WriteLine("[SingleInstance] stale handoff deep link ignored: " + link.Split('?')[0]);
                    return;
                }
                _lastHandoff = (written, link);
            }
            Trace.WriteLine("[SingleInstance] handoff deep link consumed: " + link.Split('?')[0]);
            // A link that is not an absolute URI is deleted but not passed on.
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                try { onDeepLinkReceived(uri); } catch { }
            }
        }
        catch
        {
        }
    }

    public static void Release()
    {
        try { _watchCts?.Cancel(); } catch { }
        try { _watcher?.Dispose(); } catch { }
        try { _handoffWatcher?.Dispose(); } catch { }
        // A copy that never got the lock returns here, so it does not delete the files of the copy
        // that holds it.
        if (_lock is null) return;
        try { _lock.Dispose(); } catch { }
        try { File.Delete(Platform.AppPaths.SingleInstanceLockFile); } catch { }
        try { File.Delete(ShowSentinelPath); } catch { }
        try { File.Delete(HandoffPath); } catch { }
        _lock = null;
    }
}
