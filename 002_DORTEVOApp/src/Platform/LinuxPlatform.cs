using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using Avalonia.Threading;
using DORTEVO.Core.Platform;

namespace DORTEVO.App.Platform;

/// <summary>The Linux desktop: XDG folders, xdg-open, the XDG autostart entry and .NET's
/// network-change events.</summary>
public sealed class LinuxPlatform : IPlatform
{
    public LinuxPlatform()
    {
        NetworkChange.NetworkAvailabilityChanged += (_, e) => NetworkAvailabilityChanged?.Invoke(this, e.IsAvailable);
    }

    public string Name => "linux";

    public string DeviceName => Environment.MachineName;

    public string AppVersion => RunningVersion;

    /// <summary>The running program's version, which the update check also compares.</summary>
    internal static string RunningVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>$XDG_DATA_HOME, or ~/.local/share.</summary>
    internal static string DataHome =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

    /// <summary>$XDG_DATA_HOME/dortevo, or the snap's user data inside a snap.</summary>
    public string DataDirectory
    {
        get
        {
            var snapData = AppPaths.InSnap ? Environment.GetEnvironmentVariable("SNAP_USER_DATA") : null;
            var path = !string.IsNullOrEmpty(snapData) ? snapData : Path.Combine(DataHome, "dortevo");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public void OpenUrl(string url)
    {
        var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        psi.ArgumentList.Add(url);
        using var _ = Process.Start(psi);
    }

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    private static string AutostartFile
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            return Path.Combine(string.IsNullOrEmpty(config)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : config, "autostart", "dortevo.desktop");
        }
    }

    /// <summary>An XDG autostart entry that starts the program in the tray.</summary>
    public bool LaunchAtLogin
    {
        get => File.Exists(AutostartFile);
        set
        {
            if (!value)
            {
                File.Delete(AutostartFile);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
            File.WriteAllText(AutostartFile,
                "[Desktop Entry]\nType=Application\nName=DORTEVO\n" +
                $"Exec=\"{Environment.ProcessPath}\" --background\nX-GNOME-Autostart-enabled=true\n");
        }
    }

    public event EventHandler<bool>? NetworkAvailabilityChanged;

    public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();
}
