using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DORTEVO.App.Platform;
using DORTEVO.App.Services;
using DORTEVO.App.Views;
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;
using DORTEVO.Core.Storage;
using DORTEVO.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static DORTEVO.App.Tests.ConnectionJobTests;

namespace DORTEVO.App.Tests;

public class DesktopJobTests
{
    /// <summary>
    /// The desktop lifetime App runs on, except that Shutdown only raises Exit: Avalonia's own also
    /// ends the dispatcher, which the headless tests share. Avalonia's interface is marked as not
    /// for implementing, so this is a DispatchProxy.
    /// </summary>
    public class Desktop : DispatchProxy
    {
        /// <summary>
        /// Handed back for get_Args, so App sees no arguments unless Started sets them.
        /// </summary>
        public string[] Args = [];
        public Window? MainWindow;
        public EventHandler<ControlledApplicationLifetimeExitEventArgs>? Exit;

        /// <summary>
        /// Each interface call arrives here under its accessor or method name. Members not listed
        /// return a zero-filled instance when the return type is a value type, because a null
        /// result would fail on unboxing, and null otherwise.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? a)
        {
            switch (method!.Name)
            {
                case "get_Args": return Args;
                case "get_MainWindow": return MainWindow;
                case "set_MainWindow": MainWindow = (Window?)a![0]; return null;
                case "add_Exit": Exit += (EventHandler<ControlledApplicationLifetimeExitEventArgs>)a![0]!; return null;
                // Exit is raised with code 0 and the dispatcher keeps running, so later headless
                // tests can still run jobs on it.
                case "Shutdown": Exit?.Invoke(this, new ControlledApplicationLifetimeExitEventArgs(0)); return null;
                default: return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }

    /// <summary>
    /// The program as Program.Main starts it: the single-instance lock taken, then App started on a
    /// desktop lifetime with the given arguments. Disposing quits it the way the menu does.
    /// </summary>
    private sealed class Started : IDisposable
    {
        public readonly App App = new();
        public readonly Desktop Lifetime;
        public bool Exited;

        /// <summary>
        /// Fails the test at once if the single-instance lock is already held. Exit is hooked
        /// before start-up, so a shutdown during start is still recorded in Exited.
        /// </summary>
        public Started(params string[] args)
        {
            Assert.True(SingleInstance.TryAcquire(null));
            var lifetime = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, Desktop>();
            Lifetime = (Desktop)lifetime;
            Lifetime.Args = args;
            Lifetime.Exit += (_, _) => Exited = true;
            App.ApplicationLifetime = lifetime;
            // Called by hand, and it reads ApplicationLifetime, so the lifetime must be assigned
            // first.
            App.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Throws while App has set no main window, which is the case after a background start.
        /// </summary>
        public MainWindow Window => (MainWindow)Lifetime.MainWindow!;
        public ShellViewModel Shell => (ShellViewModel)Window.DataContext!;

        public void Dispose()
        {
            // Quits only if Exit has not fired, so a test that already quit does not quit a second
            // time.
            if (!Exited) Window.Quit();
        }
    }

    /// <summary>The program's log lines from its creation on (the in-memory log keeps only the last 1000).</summary>
    private sealed class LogLines : IDisposable
    {
        private readonly List<string> _seen = [];
        public LogLines() => LogSink.Instance.LineAppended += OnLine;
        /// <summary>
        /// LineAppended carries no text, so the handler copies the newest entry, Lines[^1].
        /// </summary>
        private void OnLine(object? sender, EventArgs e) => _seen.Add(LogSink.Instance.Lines[^1]);
        /// <summary>
        /// Matches substrings: "link: plus" counts every line that contains it.
        /// </summary>
        public int Count(string text) => _seen.Count(l => l.Contains(text));
        /// <summary>
        /// LogSink.Instance is shared, so without unsubscribing this list would keep collecting
        /// lines from later tests.
        /// </summary>
        public void Dispose() => LogSink.Instance.LineAppended -= OnLine;
    }

    /// <summary>
    /// For example, Dir("XDG_CONFIG_HOME", "autostart", "dortevo.desktop") gives
    /// $XDG_CONFIG_HOME/autostart/dortevo.desktop. An unset variable makes Path.Combine throw.
    /// </summary>
    private static string Dir(string variable, params string[] parts) =>
        Path.Combine([Environment.GetEnvironmentVariable(variable)!, .. parts]);

    [AvaloniaFact]
    public async Task BackgroundStartStaysInTheTrayAndASecondLaunchRaisesItWithItsLink()
    {
        using var stubs = new StandIns();
        using var app = new Started("--background");
        using var log = new LogLines();
        // The tunnel service's socket appearing beside the lock doesn't raise the window.
        File.WriteAllText(Path.Combine(AppPaths.RuntimeDir, "dortevo.sock"), "");
        // Gives the program time to notice the socket file, and RunJobs runs anything it posted
        // before the window is checked.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Null(app.Lifetime.MainWindow);

        // A second launch with a link: it hands the link over and exits.
        Assert.False(SingleInstance.TryAcquire("dortevo://plus?status=cancelled"));
        await Until(() => app.Lifetime.MainWindow is { IsVisible: true } && app.Shell.IsPlusOpen);
        // The extra half second lets a duplicate hand-over arrive, which would log the link twice.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, log.Count("link: plus"));

        // Run in the Background is on by default: closing hides the window and the program stays.
        app.Window.Close();
        Assert.False(app.Window.IsVisible);
        Assert.False(app.Exited);
        // With KeepInTray off, the next Close ends the program. The window is shown first because
        // the previous Close only hid it.
        app.Shell.Settings.KeepInTray = false;
        app.Window.Show();
        app.Window.Close();
        await Until(() => app.Exited);
    }

    /// <summary>
    /// Starts the program, waits until start-up is over, connects from Home and waits for
    /// Connected. The caller disposes both results.
    /// </summary>
    private static async Task<(StandIns, Started)> ConnectedAsync()
    {
        var stubs = new StandIns();
        var app = new Started();
        await Until(() => !app.Shell.IsStarting);
        await app.Shell.Home.ToggleCommand.ExecuteAsync(null);
        await Until(() => app.Shell.Connection.Phase == ConnectionPhase.Connected);
        return (stubs, app);
    }

    [AvaloniaFact]
    public async Task CtrlQDisconnectsBeforeQuitting()
    {
        var (stubs, app) = await ConnectedAsync();
        using var _ = stubs;
        using var __ = app;
        using var log = new LogLines();
        // After Ctrl+Q, exactly one disconnect call must be logged and the phase must be
        // Disconnected by the time Exit fires.
        app.Window.KeyPressQwerty(PhysicalKey.Q, RawInputModifiers.Control);
        await Until(() => app.Exited);
        Assert.Equal(1, log.Count("[rpc-out] disconnect"));
        Assert.Equal(ConnectionPhase.Disconnected, app.Shell.Connection.Phase);
    }

    [AvaloniaFact]
    public async Task QuitWaitsAtMostFiveSecondsForAStuckDisconnect()
    {
        var (stubs, app) = await ConnectedAsync();
        using var _ = stubs;
        using var __ = app;
        // pgrep -f matches the tunnel service's full command line through its --user-socket path.
        // int.Parse throws if there is no match or more than one.
        var pid = int.Parse(RunOut("pgrep", "-f", "--", "--user-socket " + Dir("XDG_RUNTIME_DIR", "dortevo", "dortevo.sock")));
        // SIGSTOP freezes the service, so the disconnect is never answered and Quit must give up
        // on its own.
        RunOut("kill", "-STOP", pid.ToString());
        try
        {
            // kill returns before every thread of the service has stopped, and one still running
            // could answer the disconnect; Quit comes once all of them have.
            await Until(() => Stopped(pid));
            var clock = Stopwatch.StartNew();
            app.Window.Quit();
            await Until(() => app.Exited, 10);
            // Proves that Quit waited. The bound sits half a second below the five-second limit.
            Assert.True(clock.Elapsed.TotalSeconds >= 4.5);
        }
        finally
        {
            // Runs in finally, so the service resumes even after a failed assertion.
            RunOut("kill", "-CONT", pid.ToString());
        }
    }

    /// <summary>Whether every thread of the process is stopped (state T in its stat).</summary>
    private static bool Stopped(int pid)
    {
        // DirectoryNotFoundException and FileNotFoundException derive from IOException, so a
        // vanished process or thread also counts as not stopped.
        try
        {
            // /proc/pid/task holds one directory per thread. The state field follows the
            // parenthesised command name, which may contain spaces or ')', so the text after the
            // last ')' is used: "12 (a b) T 1" gives " T 1", whose first non-space character is
            // 'T'.
            return Directory.GetDirectories($"/proc/{pid}/task")
                .All(task => File.ReadAllText(Path.Combine(task, "stat")).Split(')')[^1].TrimStart()[0] == 'T');
        }
        catch (IOException)
        {
            return false; // a thread ended while it was read
        }
    }

    private static string RunOut(string file, params string[] args)
    {
        // ArgumentList passes each argument whole, so paths with spaces stay one argument.
        // Redirecting output requires UseShellExecute to be false.
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
        // Trimming drops the trailing newline before comparisons and int.Parse.
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void StartRegistersTheProgramAsTheDesktopsDortevoHandler()
    {
        CleanUser.Use();
        UrlSchemeRegistrar.RegisterCurrentUser(_ => { });
        var entry = RunOut("xdg-mime", "query", "default", "x-scheme-handler/dortevo");
        Assert.Equal("dortevo-url-handler.desktop", entry);
        // Desktops without a session of their own (xdg-open's generic mode) run Exec's first word.
        var exec = File.ReadAllLines(Dir("XDG_DATA_HOME", "applications", entry)).Single(l => l.StartsWith("Exec="));
        // exec[5..] drops "Exec=", and the first space-separated word must name an existing file.
        // For example, "Exec=/opt/app %u" gives "/opt/app".
        Assert.True(File.Exists(exec[5..].Split(' ')[0]), exec);
    }

    [AvaloniaFact]
    public async Task TrayShowsTheStatusAndOffersConnectOpenAndQuit()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = services.GetRequiredService<ShellViewModel>();
        await shell.InitializeAsync();
        int opened = 0, quit = 0;
        using var tray = new TrayService(shell, () => opened++, () => quit++);
        // TrayService exposes no icon, so its private field is read. A renamed field makes
        // GetField return null and the test throw.
        var icon = (TrayIcon)typeof(TrayService).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var items = icon.Menu!.Items.OfType<NativeMenuItem>().ToList();
        string[] Headers() => items.Select(i => i.Header!).ToArray();
        // Raises the click through the bridge interface, the path a native menu exporter takes.
        void Click(string header) => ((INativeMenuItemExporterEventsImplBridge)items.First(i => i.Header == header)).RaiseClicked();

        Assert.Equal(["Not protected", "Connect", "-", "Open DORTEVO", "Quit DORTEVO"], Headers());
        var off = icon.Icon;
        Click("Connect");
        await Until(() => shell.Connection.Phase == ConnectionPhase.Connected);
        Assert.StartsWith("Protected · ", Headers()[0]);
        Assert.Equal("Disconnect", Headers()[1]);
        Assert.Equal("DORTEVO · " + Headers()[0], icon.ToolTipText);
        // Connecting swaps in a different icon object.
        Assert.NotSame(off, icon.Icon);
        Click("Open DORTEVO");
        Click("Quit DORTEVO");
        Assert.Equal((1, 1), (opened, quit));
        await shell.Connection.DisconnectAsync();
    }

    [Fact]
    public async Task NotificationsGoOutThroughNotifySendAndARepeatWithinThreeSecondsIsDropped()
    {
        using var bus = new PrivateBus();
        var daemon = SnapTests.Notifications();
        using var serving = await bus.Serve("org.freedesktop.Notifications", daemon);
        var session = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        // The variable is process-wide, so the notifier and anything it starts reach the private
        // daemon until it is restored.
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus.Address);
        var notifier = new DesktopNotifier();
        notifier.Notify("Connection dropped", "DORTEVO is reconnecting you.");
        notifier.Notify("Connection dropped", "DORTEVO is reconnecting you.");
        notifier.Notify("Couldn't reconnect", "Try another location.");
        // After two calls arrive, another half second gives a repeated notice time to arrive as
        // well.
        await Until(() => daemon.Calls.Count >= 2);
        await Task.Delay(500);
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", session);
        // Order sorts the records, because the calls may reach the daemon in any order. Each
        // record reads app|icon|summary|body.
        Assert.Equal(["DORTEVO|dortevo|Connection dropped|DORTEVO is reconnecting you.",
            "DORTEVO|dortevo|Couldn't reconnect|Try another location."], daemon.Calls.Order());
    }

    [AvaloniaFact]
    public async Task PreferencesGeneralTabAndAboutWork()
    {
        using var stubs = new StandIns();
        using var app = new Started();
        var settings = app.Shell.Settings;
        var autostart = Dir("XDG_CONFIG_HOME", "autostart", "dortevo.desktop");

        settings.ConnectOnLaunch = true;
        settings.KeepInTray = false;
        settings.LaunchAtLogin = true;
        // The login entry starts the program with --background, so it opens in the tray.
        Assert.Contains(" --background", File.ReadAllText(autostart));
        settings.LaunchAtLogin = false;
        Assert.False(File.Exists(autostart));
        settings.Theme = SettingsViewModel.ThemeChoices.Single(c => c.Value == AppTheme.Dark);
        Assert.Equal(ThemeVariant.Dark, app.App.RequestedThemeVariant);
        // Reading the file proves the three settings were saved, not only held in memory.
        var saved = await new JsonFile<SettingsData>(Dir("XDG_DATA_HOME", "dortevo", "preferences.json")).LoadAsync();
        Assert.Equal((true, false, AppTheme.Dark), (saved!.ConnectOnLaunch, saved.KeepInTray, saved.Theme));

        Assert.NotEmpty(settings.Version);
        settings.SupportCommand.Execute(null);
        settings.TermsCommand.Execute(null);
        settings.PrivacyCommand.Execute(null);
        var browser = Dir("XDG_STATE_HOME", "dortevo", "browser.log");
        await Until(() => File.Exists(browser) && File.ReadAllLines(browser).Length == 3);
        Assert.All(File.ReadAllLines(browser), l => Assert.Contains("opened in the browser: https://", l));
    }

    /// <summary>A release archive holding one file, named for the test, for the API stand-in's feed.</summary>
    private static (string Archive, string Unpacked) Release()
    {
        // The GUID makes the unpacked file unique, so the check cannot pass on a file left by an
        // earlier run.
        var dir = Directory.CreateTempSubdirectory("dortevo-release-").FullName;
        var name = $"update-{Guid.NewGuid():N}.txt";
        File.WriteAllText(Path.Combine(dir, name), "new version");
        var archive = Path.Combine(dir, "dortevo.tar.gz");
        // The writers are disposed in reverse order, tar and then gzip, so the archive is complete
        // before the service reads it.
        using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gzip))
            tar.WriteEntry(Path.Combine(dir, name), name);
        // The entry holds a bare file name, so it unpacks straight into the test binaries' folder.
        return (archive, Path.Combine(AppContext.BaseDirectory, name));
    }

    private static StandIns ReleaseStandIns(string version, string archive) => new(api: new()
    {
        ["DORTEVO_STUB_RELEASE_VERSION"] = version,
        ["DORTEVO_STUB_RELEASE_ARCHIVE"] = archive,
    });

    /// <summary>
    /// Raises Click directly on the button whose Content is the given text. Single throws if there
    /// is no such button or more than one.
    /// </summary>
    private static void Press(Window dialog, string button) =>
        dialog.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task UpdateInstallOffersARestart()
    {
        var (archive, unpacked) = Release();
        using var stubs = ReleaseStandIns("999.0.0", archive);
        using var updates = new UpdateService(NullLogger<UpdateService>.Instance);
        var owner = new Window();
        _ = new UpdatePrompt(updates, new AppShutdown(), NullLogger<UpdatePrompt>.Instance) { Owner = owner };
        try
        {
            owner.Show();
            await updates.CheckAsync();
            await Until(() => owner.OwnedWindows.Any(w => w.Title == "Update available"));
            Press(owner.OwnedWindows.Single(w => w.Title == "Update available"), "Install");
            await Until(() => owner.OwnedWindows.Any(w => w.Title == "Restart required"));
            Assert.True(File.Exists(unpacked));
            Press(owner.OwnedWindows.Single(w => w.Title == "Restart required"), "Later");
        }
        finally
        {
            // The unpacked file sits in the folder shared by all tests, so it is deleted even when
            // the test fails.
            File.Delete(unpacked);
            owner.Close();
        }
    }

    [Fact]
    public async Task OnlyANewerVersionIsOfferedAndSkipThisVersionIsRemembered()
    {
        var (archive, _) = Release();
        var offers = new List<string>();
        using var updates = new UpdateService(NullLogger<UpdateService>.Instance);
        updates.UpdateAvailable += (_, info) => offers.Add(info.Version);
        // Neither an older release nor one whose version doesn't parse is offered.
        foreach (var version in new[] { "0.0.1", "latest" })
        {
            using var old = ReleaseStandIns(version, archive);
            await updates.CheckAsync();
        }
        using (var stubs = ReleaseStandIns("999.0.0", archive))
        {
            // With 999.0.0 dismissed there is no offer. After 998.0.0 is dismissed, 999.0.0 is
            // offered, so the skip no longer covers it.
            UpdateService.Dismiss("999.0.0");
            await updates.CheckAsync();
            Assert.Empty(offers);
            UpdateService.Dismiss("998.0.0");
            await updates.CheckAsync();
        }
        Assert.Equal(["999.0.0"], offers);
    }

    [AvaloniaFact]
    public async Task AnOldDeviceFileIsImportedAtStartAndTheRetiredFilesRemoved()
    {
        using var stubs = new StandIns();
        var config = Dir("XDG_CONFIG_HOME", "dortevo");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "device.json"),
            """{"id":"old-device","token":"old-token","platform":"linux","is_banned":false,"is_enrolled":true}""");
        File.WriteAllText(Path.Combine(config, "account.json"), "{}");
        using var app = new Started();
        var store = new JsonFile<Device>(Dir("XDG_DATA_HOME", "dortevo", "device.dat"));
        // Waits for the old file to go before reading the new store.
        await Until(() => !File.Exists(Path.Combine(config, "device.json")));
        var device = await store.LoadAsync();
        Assert.Equal(("old-device", "old-token"), (device!.Id, device.Token));
        // account.json must also be removed, not only the imported file.
        Assert.Empty(Directory.GetFiles(config, "*.json"));
    }

    [Fact]
    public void ALogOverTwoMiBIsRotatedAtStartAndLinesReachTheFile()
    {
        var log = LogSink.FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // One byte over the limit: 2 × 1024 × 1024 + 1 = 2,097,153 bytes.
        File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));
        // A new start of the program's log, as each process makes one.
        var sink = (LogSink)Activator.CreateInstance(typeof(LogSink), nonPublic: true)!;
        // Replace changes every ".log" in the path, so "x.log" becomes "x.1.log".
        Assert.True(new FileInfo(log.Replace(".log", ".1.log")).Length > 2 * 1024 * 1024);
        sink.Append("INF Test", "a line after the rotation");
        Assert.EndsWith("[INF Test] a line after the rotation", File.ReadAllLines(log).Last());
    }

    private static void ClickOn(Window window, Control control)
    {
        // The centre is translated into window coordinates. TranslatePoint gives null for a
        // control outside the window's tree, and .Value then throws.
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task ShortcutsOpenSearchAndPreferencesEscClosesAndANarrowWindowStacks()
    {
        CleanUser.Use();
        await using var services = App.ConfigureServices();
        var shell = services.GetRequiredService<ShellViewModel>();
        // The quit callback does nothing, so no key in this test can end the run.
        var window = new MainWindow(shell, services.GetRequiredService<SettingsService>(), () => { });
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var sidebar = window.FindControl<Sidebar>("SidebarView")!;

        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Assert.Equal(Page.Locations, shell.Page);
        Assert.True(sidebar.FindControl<ToggleButton>("SearchToggle")!.IsChecked);
        // Ctrl+Comma opens preferences, and RunJobs lets the dialog become visible before the
        // check.
        window.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.FindControl<Control>("PreferencesDialog")!.IsEffectivelyVisible);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.FindControl<Control>("DialogLayer")!.IsVisible);

        // At 600 pixels the window stacks its panes and shows one at a time. UpdateLayout gives
        // the controls the bounds that ClickOn reads.
        window.Width = 600;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var sidebarPane = window.FindControl<Control>("SidebarPane")!;
        var content = window.FindControl<Control>("ContentPane")!;
        Assert.Equal((false, true), (sidebarPane.IsVisible, content.IsVisible));
        // The content's button bound to OpenLocationsCommand switches to the sidebar, and
        // BackButton switches back.
        ClickOn(window, content.GetVisualDescendants().OfType<Button>().First(b => b.Command == shell.OpenLocationsCommand));
        Assert.Equal((true, false), (sidebarPane.IsVisible, content.IsVisible));
        window.UpdateLayout();
        ClickOn(window, sidebar.FindControl<Button>("BackButton")!);
        Assert.Equal((false, true), (sidebarPane.IsVisible, content.IsVisible));
    }
}
