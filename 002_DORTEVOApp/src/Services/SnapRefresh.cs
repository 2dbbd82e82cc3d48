/*
 * Handles the app being refreshed by snapd while it runs. Check reports whether the platform flags
 * a refresh and raises Detected once, on the first positive result. LaunchNewCopy asks snapd's
 * launcher over D-Bus to open the restart link, which starts a fresh copy. SaveIntent and
 * TakeIntent hand the session state (reconnect, location, exit, whether the window is shown) to
 * that copy through a JSON file in the snap's common user folder, read once and accepted only if
 * under two minutes old.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DORTEVO.Core.Api;
using DORTEVO.Core.Services;

namespace DORTEVO.App.Services;

public static class SnapRefresh
{
    public const string RestartLink = "dortevo://restart";

    public sealed record Intent(
        bool Reconnect,
        RecentLocation? Location,
        RecentLocation? Exit,
        bool Show,
        DateTimeOffset At);

    public static event Action? Detected;

    private static int _seen;

    public static bool Check()
    {
        // Once a refresh has been seen, the answer stays true without asking the platform again.
        if (Volatile.Read(ref _seen) == 1) return true;
        if (!Platform.AppPaths.SnapRefreshed) return false;
        // The exchange lets only one caller raise Detected, even when several threads race here.
        if (Interlocked.Exchange(ref _seen, 1) == 0) Detected?.Invoke();
        return true;
    }

    public static void LaunchNewCopy()
    {
        var psi = new ProcessStartInfo("dbus-send")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[]
        {
            "--session", "--print-reply", "--dest=io.snapcraft.Launcher",
            "/io/snapcraft/Launcher", "io.snapcraft.Launcher.OpenURL", $"string:{RestartLink}",
        }) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("dbus-send didn't start");
        // Waits up to 10 s; on timeout the dbus-send process is killed and a TimeoutException is
        // thrown.
        if (!p.WaitForExit(10_000))
        {
            try { p.Kill(); } catch { }
            throw new TimeoutException("snapd's launcher didn't answer");
        }
        if (p.ExitCode != 0)
            throw new InvalidOperationException("snapd's launcher refused: " + p.StandardError.ReadToEnd().Trim());
    }

    public static bool IsRestartLink(string? link) =>
        link is not null && link.StartsWith(RestartLink, StringComparison.OrdinalIgnoreCase);

    private static string? IntentFile =>
        Platform.AppPaths.SnapUserCommon is { } dir ? Path.Combine(dir, "restart.json") : null;

    private static readonly TimeSpan IntentMaxAge = TimeSpan.FromMinutes(2);

    public static void SaveIntent(Intent intent)
    {
        // Outside a snap there is no folder for the file, and nothing is saved.
        if (IntentFile is not { } file) return;
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(intent, ApiTransport.Json));
    }

    public static Intent? TakeIntent()
    {
        if (IntentFile is not { } file || !File.Exists(file)) return null;
        try
        {
            var intent = System.Text.Json.JsonSerializer.Deserialize<Intent>(File.ReadAllText(file), ApiTransport.Json);
            // The file is deleted before the age check, so a stale intent is discarded rather than
            // kept.
            File.Delete(file);
            return intent is not null && DateTimeOffset.UtcNow - intent.At < IntentMaxAge ? intent : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }
}
