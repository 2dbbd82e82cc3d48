/*
 * Boots the Avalonia desktop app. On framework start it reads the launch arguments for a deep
 * link, a background flag or a snap-refresh restart hand-over, builds the singleton service
 * container, creates the main window and tray icon, and then runs startup work without awaiting
 * it. Inside a snap, a timer polls for a replaced revision. When one is found, the connection and
 * window state are saved as an intent, the single-instance lock is released, the new copy is
 * started and this process shuts down. Quit and restart share the _quitting and _restarting flags,
 * so whichever runs first blocks the other, and on exit the tray, container and lock are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using DORTEVO.Core.Api;
using DORTEVO.Core.Mirrors;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;
using DORTEVO.Core.Storage;
using DORTEVO.Core.ViewModels;
using DORTEVO.App.Platform;
using DORTEVO.App.Services;
using DORTEVO.App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DORTEVO.App;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Handed to SdkApi when the container is built.
    /// </summary>
    public const string AppToken = "YOUR_APP_TOKEN";

    private ServiceProvider? _services;
    private MainWindow? _window;
    private TrayService? _tray;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Set by Quit and by RestartAfterRefresh; each checks both flags first, so a second shutdown
    /// path returns at once.
    /// </summary>
    private bool _quitting;
    private bool _restarting;
    /// <summary>
    /// Created only in snap builds; it calls SnapRefresh.Check every five seconds at background
    /// priority and is stopped when a restart begins.
    /// </summary>
    private DispatcherTimer? _refreshCheck;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            var args = desktop.Args ?? Array.Empty<string>();
            var link = args.FirstOrDefault(a => a.StartsWith("dortevo://", StringComparison.OrdinalIgnoreCase));
            // A restart link is the previous revision handing over, not a user request, so its
            // saved intent is taken and the link is dropped before it can reach the shell.
            var isRestart = AppPaths.InSnap && SnapRefresh.IsRestartLink(link);
            var restart = isRestart ? SnapRefresh.TakeIntent() : null;
            if (isRestart)
            {
                link = null;
            }

            // Starts hidden when launched with --background, or when the previous revision's
            // window was not visible at hand-over.
            var hidden = args.Contains("--background") || restart is { Show: false };

            // Later launches reach this process through these callbacks, which are posted to the
            // UI thread because they may arrive on another thread.
            SingleInstance.Watch(
                onShowRequested: () => Dispatcher.UIThread.Post(ShowWindow),
                onDeepLinkReceived: uri => Dispatcher.UIThread.Post(() => HandleLinkAsync(uri)));

            _services = ConfigureServices();
            UrlSchemeRegistrar.RegisterCurrentUser(msg =>
                _services.GetRequiredService<ILogger<App>>().LogInformation("{Msg}", msg));
            var shell = _services.GetRequiredService<ShellViewModel>();
            var settings = _services.GetRequiredService<SettingsService>();
            // Settings can change off the UI thread, and the theme is only set on it, so the call
            // is posted when needed.
            settings.PropertyChanged += (_, _) =>
            {
                if (Dispatcher.UIThread.CheckAccess()) ApplyTheme(settings.Data.Theme);
                else Dispatcher.UIThread.Post(() => ApplyTheme(settings.Data.Theme));
            };
            _window = new MainWindow(shell, settings, Quit);

            // Closing the window does not end the process, which keeps running in the tray;
            // shutdown comes from the Shutdown calls in Quit and RestartAfterRefresh.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!hidden)
            {
                // When started hidden, MainWindow stays null until ShowWindow assigns it.
                desktop.MainWindow = _window;
                _window.Show();
            }

            _tray = new TrayService(shell, ShowWindow, Quit);
            _services.GetRequiredService<UpdatePrompt>().Owner = _window;
            desktop.Exit += (_, _) => OnExit();

            if (AppPaths.InSnap)
            {
                // The intent is captured where the event is raised, before the restart is posted
                // to the UI thread, so it records the state at detection time.
                SnapRefresh.Detected += () =>
                {
                    var intent = HandOverIntent();
                    Dispatcher.UIThread.Post(() => RestartAfterRefresh(intent));
                };
                _refreshCheck = new DispatcherTimer(TimeSpan.FromSeconds(5),
                    DispatcherPriority.Background, (_, _) => SnapRefresh.Check());
                _refreshCheck.Start();
            }

            // Not awaited; StartAsync catches and logs its own failures.
            _ = StartAsync(shell, settings, link, restart);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async System.Threading.Tasks.Task StartAsync(
        ShellViewModel shell, SettingsService settings, string? link, SnapRefresh.Intent? restart)
    {
        try
        {
            await ImportLegacyAsync();
            // A resume target exists only if the intent asked to reconnect and held a location.
            // For example, Reconnect true with Location X and Exit Y resumes X through Y, while
            // Reconnect false gives no resume and, since restart is not null, no connect on launch
            // either.
            var location = restart is { Reconnect: true }
                ? restart.Location
                : null;
            if (location is not null)
            {
                LogSink.Instance.Append("INF App",
                    $"snap refresh: reconnecting to {location.Label}" +
                    (restart!.Exit is { } exit ? $", exit {exit.Label}" : ""));
            }
            // Connect on launch is skipped after any refresh restart, even one that does not
            // reconnect.
            await shell.InitializeAsync(connectOnLaunch: restart is null,
                resume: location, resumeExit: location is null ? null : restart!.Exit);
            ApplyTheme(settings.Data.Theme);
            // A link that does not parse as an absolute URI is ignored without a log entry.
            if (link is not null && Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                await shell.HandleLinkAsync(uri);
            }
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("ERR App", "startup failed: " + ex);
        }
    }

    /// <summary>
    /// Imports the device from the old plain JSON file into its store and removes the old-format files.
    /// </summary>
    private async System.Threading.Tasks.Task ImportLegacyAsync()
    {
        // Without a container there is no store to import into, so nothing is imported or deleted.
        if (_services is null)
        {
            return;
        }
        var dir = AppPaths.ConfigDir;
        var store = _services.GetRequiredService<JsonFile<Device>>();

        try
        {
            var legacy = Path.Combine(dir, "device.json");
            // Importing only when the new store is empty means an existing device is never
            // overwritten; a legacy device with an empty or null token is not copied.
            if (File.Exists(legacy) && await store.LoadAsync() is null)
            {
                var old = await new JsonFile<Device>(legacy).LoadAsync();
                if (old?.Token?.Length > 0)
                {
                    await store.SaveAsync(old);
                }
            }
        }
        catch (Exception ex)
        {
            // An import failure is logged, and the retired files below are still removed.
            _services.GetRequiredService<ILogger<App>>().LogWarning(ex, "legacy device import failed");
        }

        // The old device file is removed only once the device store holds a device.
        var retired = new List<string> { "account.json", "subscription.json", "cache.json", "settings.json" };
        // If the import failed and the store is still empty, device.json is kept so a later start
        // can try again.
        if (await store.LoadAsync() is not null)
        {
            retired.Add("device.json");
        }

        foreach (var name in retired)
        {
            try
            {
                File.Delete(Path.Combine(dir, name));
            }
            catch
            {
                // still locked or absent; next start retries
            }
        }
    }

    private async System.Threading.Tasks.Task HandleLinkAsync(Uri uri)
    {
        // The window is shown even for a restart link that is then ignored.
        ShowWindow();
        // A refresh's restart link was already acted on by the previous process.
        if (AppPaths.InSnap && SnapRefresh.IsRestartLink(uri.OriginalString))
        {
            return;
        }
        if (_services is not null)
        {
            await _services.GetRequiredService<ShellViewModel>().HandleLinkAsync(uri);
        }
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }
        if (_desktop is not null && _desktop.MainWindow is null)
        {
            _desktop.MainWindow = _window;
        }

        if (!_window.IsVisible)
        {
            _window.Show();
        }
        if (_window.WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            _window.WindowState = Avalonia.Controls.WindowState.Normal;
        }
        _window.Activate();
    }

    /// <summary>
    /// Any theme value other than Light or Dark follows the system default.
    /// </summary>
    private void ApplyTheme(AppTheme theme) =>
        RequestedThemeVariant = theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

    /// <summary>
    /// Reconnect is true for every phase except Disconnected, so a connection still being set up is
    /// handed over as wanted; without a ConnectionService, Reconnect is false and Location and Exit
    /// are null.
    /// </summary>
    private SnapRefresh.Intent HandOverIntent()
    {
        var connection = _services?.GetService<ConnectionService>();
        return new SnapRefresh.Intent(
            Reconnect: connection is { Phase: not ConnectionPhase.Disconnected },
            Location: connection?.Target,
            Exit: connection?.ExitLocation,
            Show: _window?.IsVisible == true,
            At: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Invoked through a dispatcher post. The flag is set before the first await, so a second
    /// Detected event returns immediately.
    /// </summary>
    private async void RestartAfterRefresh(SnapRefresh.Intent intent)
    {
        if (_restarting || _quitting)
        {
            return;
        }
        _restarting = true;
        _refreshCheck?.Stop();

        // The new revision takes over; the intent records whether the tunnel was wanted.
        LogSink.Instance.Append("INF App", $"snap refresh: revision {AppPaths.SnapRevision} was replaced; " +
                                           $"handing over (reconnect: {intent.Reconnect}, exit: {intent.Exit is not null}, window: {intent.Show})");
        try
        {
            // If saving fails, the new copy starts without an intent and is treated as a normal
            // launch.
            SnapRefresh.SaveIntent(intent);
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("WRN App", "snap refresh: saving the hand-over failed: " + ex.Message);
        }

        // The lock is given up only now, before the new copy is started and this one closes.
        SingleInstance.Release();
        // The window is closed whether or not the new copy started; a failed start only adds the
        // notification below.
        var started = StartNewCopy();

        _window?.CloseForReal();
        if (!started)
        {
            // Waits half a second, then asks the user to reopen the app, then flushes the desktop
            // notifier with a two-second limit before shutdown.
            await System.Threading.Tasks.Task.Delay(500);
            _services?.GetService<INotifier>()?.Notify(
                "DORTEVO was updated", "Open DORTEVO again to reconnect.");
            (_services?.GetService<INotifier>() as DesktopNotifier)?.Flush(TimeSpan.FromSeconds(2));
        }
        _desktop?.Shutdown(0);
    }

    /// <summary>
    /// Starts the new revision through snapd's launcher, falling back to opening the restart link.
    /// </summary>
    private static bool StartNewCopy()
    {
        try
        {
            SnapRefresh.LaunchNewCopy();
            return true;
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("WRN App", "snap refresh: snapd's launcher: " + ex.Message + "; trying xdg-open");
        }
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("xdg-open", SnapRefresh.RestartLink) { UseShellExecute = false });
            // Counts as started when the process exists and is either still running after five
            // seconds or exited with code 0. For example, an exit code of 1 within five seconds
            // returns false, while a process still running at five seconds returns true.
            return process is not null && (!process.WaitForExit(5000) || process.ExitCode == 0);
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("WRN App", "snap refresh: starting the new copy failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Async void because it is handed to the window and tray as a plain callback; the flag is set
    /// before awaiting the disconnect.
    /// </summary>
    private async void Quit()
    {
        if (_quitting || _restarting)
        {
            return;
        }

        _quitting = true;
        await DisconnectBeforeQuitAsync();
        _window?.CloseForReal();
        _desktop?.Shutdown(0);
    }
    
    private async System.Threading.Tasks.Task DisconnectBeforeQuitAsync()
    {
        try
        {
            var connection = _services?.GetService<ConnectionService>();
            if (connection is not null && connection.Phase != ConnectionPhase.Disconnected)
            {
                // WaitAsync throws a TimeoutException after five seconds; it is caught and logged
                // below, so quitting goes on even if the tunnel has not closed.
                await connection.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("WRN App", "disconnect on quit: " + ex.Message);
        }
    }

    private void OnExit()
    {
        try
        {
            // Errors from the tray are swallowed, so container disposal and lock release still
            // run.
            _tray?.Dispose();
        }
        catch
        {
        }
        // Blocks the exit handler until every disposable singleton has been disposed.
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        SingleInstance.Release();
    }

    /// <summary>
    /// Every service is a singleton, so the shell, settings and connection objects fetched in App
    /// are the same instances the view models use.
    /// </summary>
    internal static ServiceProvider ConfigureServices()
    {
        // The platform object supplies the data directory under which every store file below is
        // placed.
        var platform = new LinuxPlatform();
        var dataDir = platform.DataDirectory;

        var services = new ServiceCollection();
        services.AddLogging(b =>
        {
            b.AddDebug();
            b.AddProvider(new LogSinkProvider());
            b.SetMinimumLevel(LogLevel.Debug);
        });

        services.AddSingleton<IPlatform>(platform);
        services.AddSingleton<INotifier, DesktopNotifier>();

        services.AddSingleton<IMirrorRouter>(sp => new MirrorRouter(sp.GetRequiredService<ILogger<MirrorRouter>>()));
        services.AddSingleton(sp => new ApiTransport(sp.GetRequiredService<IMirrorRouter>(), sp.GetRequiredService<ILogger<ApiTransport>>()));
        services.AddSingleton(sp => new SdkApi(sp.GetRequiredService<ApiTransport>(), AppToken));
        services.AddSingleton<AppApi>();
        services.AddSingleton<AccountApi>();

        // Each store is a fixed file under the data directory; ImportLegacyAsync fills this device
        // store from the device.json file in the config directory.
        services.AddSingleton(new JsonFile<Device>(Path.Combine(dataDir, "device.dat")));
        services.AddSingleton(new JsonFile<AccountState>(Path.Combine(dataDir, "account.dat")));
        services.AddSingleton(new JsonFile<MirrorList>(Path.Combine(dataDir, "mirrors.json")));
        services.AddSingleton(new JsonFile<SettingsData>(Path.Combine(dataDir, "preferences.json")));
        services.AddSingleton(new JsonFile<ActiveConnection>(Path.Combine(dataDir, "connection.json")));
        services.AddSingleton(new JsonFile<Subscription>(Path.Combine(dataDir, "plan.json")));

        services.AddSingleton<IVpnHelper, VpnHelper>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<DeviceService>();
        services.AddSingleton<AccountService>();
        services.AddSingleton<PlusService>();
        services.AddSingleton<LocationService>();
        services.AddSingleton<ConnectionService>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<IAppShutdown, AppShutdown>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<UpdatePrompt>();

        return services.BuildServiceProvider();
    }
}
