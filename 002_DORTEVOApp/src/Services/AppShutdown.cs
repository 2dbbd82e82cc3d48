/*
 * Shuts the desktop app down once: the first Quit sets the flag and posts Shutdown(0) to the UI
 * thread, and later calls return at once.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace DORTEVO.App.Services;

public sealed class AppShutdown : IAppShutdown
{
    public bool IsShuttingDown { get; private set; }

    public void Quit()
    {
        if (IsShuttingDown) return;
        IsShuttingDown = true;
        // The flag is set even when the lifetime is not a classic desktop one, in which case
        // nothing shuts down.
        Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown(0);
        });
    }
}
