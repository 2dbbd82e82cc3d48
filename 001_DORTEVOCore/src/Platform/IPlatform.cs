namespace DORTEVO.Core.Platform;

/// <summary>The tunnel's state.</summary>
public enum TunnelState { Disconnected, Connecting, Connected, Failed }

/// <summary>The slice of the OS the app needs: app identity and open-at-login.</summary>
public interface IPlatform
{
    /// <summary>The platform's name.</summary>
    string Name { get; }

    /// <summary>The device name.</summary>
    string DeviceName { get; }

    /// <summary>The app build.</summary>
    string AppVersion { get; }

    /// <summary>The client's data directory.</summary>
    string DataDirectory { get; }

    /// <summary>Opens a URL in the system browser.</summary>
    void OpenUrl(string url);

    /// <summary>Marshals <paramref name="action"/> onto the UI thread.</summary>
    void Post(Action action);

    /// <summary>The open-at-login registration.</summary>
    bool LaunchAtLogin { get; set; }

    /// <summary>Fires whenever the OS reports that a network path appeared or went away.</summary>
    event EventHandler<bool> NetworkAvailabilityChanged;

    /// <summary>The current snapshot of <see cref="NetworkAvailabilityChanged"/>.</summary>
    bool IsNetworkAvailable { get; }
}
