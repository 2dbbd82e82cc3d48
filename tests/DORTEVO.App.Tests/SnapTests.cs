/*
 * Tests the tray and notification code on a private D-Bus session bus: PrivateBus starts a
 * dbus-daemon and connects a client, and Served stands in for the desktop's watcher or
 * notification daemon and records each call. The tests drive the program's snap tray, its
 * notifiers, the hand-over intent and the single-instance lock through that bus and the file
 * system. Snapped loads a second copy of the program's assembly that considers itself inside a
 * snap, so the snap code runs in the same process beside the normal copy. Tests that change
 * DBUS_SESSION_BUS_ADDRESS set it back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Avalonia.Headless.XUnit;
using DORTEVO.App.Platform;
using DORTEVO.App.Services;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;
using Tmds.DBus.Protocol;
using Xunit;
using static DORTEVO.App.Tests.ConnectionJobTests;

namespace DORTEVO.App.Tests;

/// <summary>
/// A session bus of the test's own (a dbus-daemon with no service activation), and the test's
/// connection to it. Ends the daemon when disposed.
/// </summary>
internal sealed class PrivateBus : IDisposable
{
    /// <summary>
    /// Killed and waited for on Dispose.
    /// </summary>
    private readonly Process _daemon;

    /// <summary>
    /// The address the daemon prints on start.
    /// </summary>
    public string Address { get; }

    public Connection Client { get; }

    public PrivateBus()
    {
        // The config sits in a fresh temporary folder. The policy lets any connection own any name
        // and send anywhere, so a served object can claim a well-known name.
        var config = Path.Combine(Directory.CreateTempSubdirectory("dortevo-bus-").FullName, "bus.conf");
        File.WriteAllText(config, $"""
            <busconfig><type>session</type><listen>unix:tmpdir={Path.GetTempPath()}</listen><auth>EXTERNAL</auth>
            <policy context="default"><allow send_destination="*" eavesdrop="true"/><allow eavesdrop="true"/><allow own="*"/></policy></busconfig>
            """);
        // --print-address writes the address as the first output line, and --nofork keeps the
        // daemon as a child that Kill can end.
        _daemon = Process.Start(new ProcessStartInfo("dbus-daemon", ["--config-file=" + config, "--nofork", "--print-address"])
            { RedirectStandardOutput = true })!;
        // Blocks until the daemon prints its address, which is also the wait for it to be ready.
        Address = _daemon.StandardOutput.ReadLine()!;
        Client = new Connection(Address);
        // Connected off the test's thread, whose dispatcher the wait would otherwise block.
        Task.Run(() => Client.ConnectAsync().AsTask()).Wait();
    }

    /// <summary>Puts <paramref name="served"/> on the bus under <paramref name="name"/>, on a connection of its own.</summary>
    public async Task<Connection> Serve(string name, Served served)
    {
        // A separate connection, so the claimed name belongs to it and not to Client. Disposing it
        // releases the name.
        var connection = new Connection(Address);
        await connection.ConnectAsync();
        connection.AddMethodHandler(served);
        // RequestName takes the name and flags 0. The reply is awaited but not inspected.
        await connection.CallMethodAsync(Write(connection, "org.freedesktop.DBus", "/org/freedesktop/DBus",
            "org.freedesktop.DBus", "RequestName", "su", (ref MessageWriter w) => { w.WriteString(name); w.WriteUInt32(0); }));
        return connection;
    }

    /// <summary>
    /// The writer is passed by ref, so body writes go into the caller's writer and not into a copy.
    /// </summary>
    public delegate void Args(ref MessageWriter writer);

    /// <summary>
    /// Builds a method call. The args callback must write the body in the order the signature
    /// names.
    /// </summary>
    public static MessageBuffer Write(Connection c, string dest, string path, string iface, string member, string? sig = null, Args? args = null)
    {
        var writer = c.GetMessageWriter();
        writer.WriteMethodCallHeader(dest, path, iface, member, sig);
        args?.Invoke(ref writer);
        return writer.CreateMessage();
    }

    /// <summary>Calls a method that answers nothing, or one value read by <paramref name="read"/>.</summary>
    public Task<T> Call<T>(string dest, string path, string iface, string member, string? sig, Args? args, MessageValueReader<T> read) =>
        Client.CallMethodAsync(Write(Client, dest, path, iface, member, sig, args), read);

    /// <summary>
    /// The client connection is closed before the daemon ends, and WaitForExit makes sure the
    /// process is gone.
    /// </summary>
    public void Dispose()
    {
        Client.Dispose();
        _daemon.Kill();
        _daemon.WaitForExit();
    }
}

/// <summary>
/// An object a test serves on the private bus in place of the desktop's (the tray's watcher, the
/// notification daemon): keeps what <c>read</c> makes of each call, and answers with a count when the
/// method returns a uint. The daemon's version, which notify-send asks first, is not kept.
/// </summary>
internal sealed class Served(string path, Func<Message, string> read, string? reply = null) : IMethodHandler
{
    /// <summary>
    /// Concurrent, because calls are recorded on the connection's side while the test reads.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public string Path => path;

    /// <summary>
    /// Each call is handled as it arrives, so calls are recorded in arrival order.
    /// </summary>
    public bool RunMethodHandlerSynchronously(Message message) => true;

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        // Answered with the four strings of the notification standard's server information: name,
        // vendor, version and spec version.
        if (context.Request.MemberAsString == "GetServerInformation")
        {
            var info = context.CreateReplyWriter("ssss");
            foreach (var s in new[] { "test", "test", "1", "1.2" }) info.WriteString(s);
            context.Reply(info.CreateMessage());
            return default;
        }
        Calls.Enqueue(read(context.Request));
        var writer = context.CreateReplyWriter(reply!);
        // For "u", the reply is the call's position in Calls, 1 for the first, so each notice gets
        // its own id.
        if (reply == "u") writer.WriteUInt32((uint)Calls.Count);
        context.Reply(writer.CreateMessage());
        return default;
    }
}

public class SnapTests
{
    /// <summary>
    /// The bus interfaces of the tray item, its menu and the standard properties.
    /// </summary>
    private const string Item = "org.kde.StatusNotifierItem", Menu = "com.canonical.dbusmenu", Props = "org.freedesktop.DBus.Properties";

    /// <summary>
    /// Reads Notify's body in order: the app name, replaces_id (skipped), the icon, the summary and
    /// the body.
    /// </summary>
    internal static Served Notifications() => new("/org/freedesktop/Notifications", m =>
    {
        var r = m.GetBodyReader();
        var app = r.ReadString();
        r.ReadUInt32();
        var icon = r.ReadString();
        return $"{app}|{icon}|{r.ReadString()}|{r.ReadString()}";
    }, "u");

    [AvaloniaFact]
    public async Task SnapTrayRegistersAndAnswersTheHost()
    {
        using var bus = new PrivateBus();
        // Records the first string of each call, the name the tray registers under.
        var watcher = new Served("/StatusNotifierWatcher", m => m.GetBodyReader().ReadString());
        using var watching = await bus.Serve("org.kde.StatusNotifierWatcher", watcher);
        var done = new List<string>();
        var log = new ConcurrentQueue<string>();
        // The pixmaps hold four bytes per pixel: 16 bytes for 2×2 and 4 bytes for 1×1. The test
        // shows the 2×2 list in use once Update's third argument is true.
        using var tray = new SnapTray(() => done.Add("show"), () => { done.Add("toggle"); return Task.CompletedTask; },
            () => done.Add("quit"), [new(2, 2, new byte[16])], [new(1, 1, new byte[4])], bus.Address, log.Enqueue);
        tray.Update("Not protected", "Connect", false);
        await Until(() => !watcher.Calls.IsEmpty, 10);
        var name = watcher.Calls.Single();

        // Reads one property of the tray item through Properties.Get.
        Task<VariantValue> Get(string property) => bus.Call(name, "/StatusNotifierItem", Props, "Get", "ss",
            (ref MessageWriter w) => { w.WriteString(Item); w.WriteString(property); }, (m, _) => m.GetBodyReader().ReadVariantValue());
        var menu = (await Get("Menu")).GetObjectPathAsString();
        // GetLayout from the root (0), at any depth (-1), with no property filter. The reply is a
        // revision and then the root (ia{sv}av); each child variant's item 1 holds its properties,
        // and a child with no label, such as the separator, adds an empty entry.
        Task<string> Layout() => bus.Call(name, menu, Menu, "GetLayout", "iias",
            (ref MessageWriter w) => { w.WriteInt32(0); w.WriteInt32(-1); w.WriteArray(Array.Empty<string>()); },
            (m, _) =>
            {
                var r = m.GetBodyReader();
                r.ReadUInt32();
                r.AlignStruct();
                r.ReadInt32();
                r.ReadDictionaryOfStringToVariantValue();
                var labels = new List<string>();
                var end = r.ReadArrayStart(DBusType.Variant);
                while (r.HasNext(end))
                    labels.Add(r.ReadVariantValue().GetItem(1).GetDictionary<string, VariantValue>().TryGetValue("label", out var label) ? label.GetString() : "");
                return string.Join(", ", labels);
            });
        // Event with the id, "clicked", a variant 0 and timestamp 0.
        Task Click(int id) => bus.Call(name, menu, Menu, "Event", "isvu",
            (ref MessageWriter w) => { w.WriteInt32(id); w.WriteString("clicked"); w.WriteVariantInt32(0); w.WriteUInt32(0); }, (_, _) => 0);

        Assert.Equal("Not protected, Connect, , Open DORTEVO, Quit DORTEVO", await Layout());
        // Item 3 of the (sa(iiay)ss) tooltip is its description text.
        Assert.Equal("Not protected", (await Get("ToolTip")).GetItem(3).GetString());
        // The first pixmap's width, 1 while not connected.
        Assert.Equal(1, (await Get("IconPixmap")).GetItem(0).GetItem(0).GetInt32());

        var signals = new ConcurrentQueue<string>();
        // Records the member of every signal the tray's name emits.
        await bus.Client.AddMatchAsync(new MatchRule { Type = MessageType.Signal, Sender = name },
            (m, _) => m.MemberAsString!, (_, member, _, _) => signals.Enqueue(member), null, null, false, ObserverFlags.None);
        tray.Update("Protected · Berlin", "Disconnect", true);
        await Until(() => signals.Count == 3, 10);
        // Exactly these three signals, in this order, follow a state change.
        Assert.Equal(["NewIcon", "NewToolTip", "ItemsPropertiesUpdated"], signals);
        Assert.Equal("Protected · Berlin, Disconnect, , Open DORTEVO, Quit DORTEVO", await Layout());
        Assert.Equal("Protected · Berlin", (await Get("ToolTip")).GetItem(3).GetString());
        Assert.Equal(2, (await Get("IconPixmap")).GetItem(0).GetItem(0).GetInt32());

        await bus.Call(name, "/StatusNotifierItem", Item, "Activate", "ii", (ref MessageWriter w) => { w.WriteInt32(0); w.WriteInt32(0); }, (_, _) => 0);
        await Click(1);
        // Together with the group below, five events reach the tray, and the expected list holds
        // four actions.
        await Click(2);
        // GTK hosts send clicks in groups.
        await bus.Call(name, menu, Menu, "EventGroup", "a(isvu)", (ref MessageWriter w) =>
        {
            var group = w.WriteArrayStart(DBusType.Struct);
            foreach (var id in new[] { 4, 5 })
            {
                w.WriteStructureStart();
                w.WriteInt32(id);
                w.WriteString("clicked");
                w.WriteVariantInt32(0);
                w.WriteUInt32(0);
            }
            w.WriteArrayEnd(group);
        }, (_, _) => 0);
        await Until(() => done.Count == 4, 10);
        Assert.Equal(["show", "toggle", "show", "quit"], done);
        // Nothing is logged, so no call failed.
        Assert.Empty(log);
    }

    [AvaloniaFact]
    public async Task SnapTrayWaitsForAWatcherThatStartsLater()
    {
        using var bus = new PrivateBus();
        var log = new ConcurrentQueue<string>();
        // With no watcher on the bus, the tray logs one line and waits.
        using var tray = new SnapTray(() => { }, () => Task.CompletedTask, () => { }, [], [], bus.Address, log.Enqueue);
        await Until(() => !log.IsEmpty, 10);
        Assert.StartsWith("tray: no StatusNotifierWatcher", log.Single());

        var watcher = new Served("/StatusNotifierWatcher", m => m.GetBodyReader().ReadString());
        using var watching = await bus.Serve("org.kde.StatusNotifierWatcher", watcher);
        // The tray registers once the watcher appears, with no further call from the test.
        await Until(() => !watcher.Calls.IsEmpty, 10);
    }

    [Fact]
    public async Task DBusNotificationsReachTheDaemonOnceItRuns()
    {
        using var bus = new PrivateBus();
        var log = new ConcurrentQueue<string>();
        // Given the bus address, a five-second limit and a log sink.
        var notifications = new DBusNotifications(() => bus.Address, TimeSpan.FromSeconds(5), log.Enqueue);
        notifications.Send(new("DORTEVO", "", "Connection dropped", "DORTEVO is reconnecting you."));
        // With no daemon, WaitSent still returns true and the failure is only logged.
        Assert.True(notifications.WaitSent(TimeSpan.FromSeconds(10)));
        Assert.StartsWith("notification: ", log.Single());

        var daemon = Notifications();
        using var serving = await bus.Serve("org.freedesktop.Notifications", daemon);
        notifications.Send(new("DORTEVO", "", "Connection dropped", "DORTEVO is reconnecting you."));
        Assert.True(notifications.WaitSent(TimeSpan.FromSeconds(10)));
        // The icon is empty, as sent.
        Assert.Equal("DORTEVO||Connection dropped|DORTEVO is reconnecting you.", daemon.Calls.Single());
    }

    [Fact]
    public async Task InsideTheSnapNoticesGoOverTheBus()
    {
        using var bus = new PrivateBus();
        var daemon = Notifications();
        using var serving = await bus.Serve("org.freedesktop.Notifications", daemon);
        var session = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus.Address);
        // The expected icon path below is built from this instance name.
        Environment.SetEnvironmentVariable("SNAP_INSTANCE_NAME", "dortevo");
        // Created from the snap copy, which uses the bus path instead of the normal copy's.
        var notifier = (INotifier)Activator.CreateInstance(Snapped.Type("Platform.DesktopNotifier"))!;

        notifier.Notify("Connection dropped", "DORTEVO is reconnecting you.");
        await Until(() => !daemon.Calls.IsEmpty, 10);
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", session);
        Assert.Equal("DORTEVO|/snap/dortevo/current/meta/gui/icon.svg|Connection dropped|DORTEVO is reconnecting you.",
            daemon.Calls.Single());
    }

    [Fact]
    public void TheHandOverIntentIsTakenOnceAndOnlyWhileFresh()
    {
        var common = Directory.CreateTempSubdirectory("dortevo-common-").FullName;
        Environment.SetEnvironmentVariable("SNAP_USER_COMMON", common);
        var refresh = Snapped.Type("Services.SnapRefresh");
        // Builds an Intent with a Berlin location, stamped secondsAgo in the past.
        object Intent(int secondsAgo) => Activator.CreateInstance(refresh.GetNestedType("Intent")!, true,
            new RecentLocation("Berlin", "de", "DE", null, null), null, true, DateTimeOffset.UtcNow.AddSeconds(-secondsAgo))!;
        void Save(object intent) => refresh.GetMethod("SaveIntent")!.Invoke(null, [intent]);
        object? Take() => refresh.GetMethod("TakeIntent")!.Invoke(null, null);

        // An intent 150 seconds old is not returned, and its file is removed.
        Save(Intent(150));
        Assert.Null(Take());
        Assert.False(File.Exists(Path.Combine(common, "restart.json")));

        // An intent 10 seconds old is returned once. The second Take finds nothing, so the
        // freshness limit lies between 10 and 150 seconds.
        Save(Intent(10));
        Assert.Equal("Berlin", ((RecentLocation)refresh.GetNestedType("Intent")!.GetProperty("Location")!.GetValue(Take())!).Label);
        Assert.Null(Take());

        // A truncated file gives null rather than an exception.
        File.WriteAllText(Path.Combine(common, "restart.json"), "{");
        Assert.Null(Take());
    }

    [Fact]
    public async Task InsideTheSnapAStaleHandOffLinkIsIgnored()
    {
        CleanUser.Use();
        // The scheme is matched regardless of case, and only restart links count.
        Assert.True(SnapRefresh.IsRestartLink("DORTEVO://restart?from=123"));
        Assert.False(SnapRefresh.IsRestartLink("dortevo://connect/de"));

        var single = Snapped.Type("Services.SingleInstance");
        object? Run(string method, params object?[] args) => single.GetMethod(method)!.Invoke(null, args);
        Assert.True((bool)Run("TryAcquire", [null])!);
        var shown = 0;
        var links = new ConcurrentQueue<Uri>();
        // Watch takes a callback that shows the window and one that receives links.
        Run("Watch", new Action(() => Interlocked.Increment(ref shown)), new Action<Uri>(links.Enqueue));
        try
        {
            // A link a launch left two minutes ago is still lying there when the next launch signals.
            var handoff = (string)single.GetProperty("HandoffPath")!.GetValue(null)!;
            // Written elsewhere and backdated before the move, so the hand-off file appears whole
            // with a two-minute-old time.
            var old = Path.Combine(Directory.CreateTempSubdirectory("dortevo-").FullName, "link");
            File.WriteAllText(old, "dortevo://connect/old");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-2));
            File.Move(old, handoff);
            // A launch with no link signals the first instance. The window is shown, the stale
            // file removed and no link delivered.
            Assert.False((bool)Run("TryAcquire", [null])!);
            await Until(() => shown > 0 && !File.Exists(handoff), 10);
            Assert.Empty(links);

            // A fresh link from a later launch is delivered unchanged.
            Assert.False((bool)Run("TryAcquire", ["dortevo://connect/new"])!);
            await Until(() => !links.IsEmpty, 10);
            Assert.Equal("dortevo://connect/new", links.Single().OriginalString);
        }
        finally
        {
            // Frees the snap copy's lock even when an assertion fails.
            Run("Release");
        }
    }
}

/// <summary>
/// A second copy of the program's assembly that runs "inside a snap": AppPaths settles InSnap once
/// per copy, from SNAP and the running executable, so SNAP names the test host's own folder while
/// this copy loads, and is cleared again. The tests' usual copy stays outside the snap.
/// </summary>
internal static class Snapped
{
    /// <summary>
    /// Loaded on first use of Snapped, by its static initialiser.
    /// </summary>
    private static readonly Assembly Copy = Load();

    public static Type Type(string name) => Copy.GetType("DORTEVO.App." + name)!;

    private static Assembly Load()
    {
        // The normal copy must already be outside the snap before SNAP is set.
        Assert.False(AppPaths.InSnap);
        // SNAP names the test host's own folder, which the copy's check needs to find the running
        // executable inside it.
        Environment.SetEnvironmentVariable("SNAP", Path.GetDirectoryName(Environment.ProcessPath));
        try
        {
            // A new load context loads the program's assembly again, with statics of its own, so
            // InSnap is settled afresh for this copy.
            var copy = new AssemblyLoadContext("snap").LoadFromAssemblyPath(typeof(App).Assembly.Location);
            // The copy's types differ from the normal copy's, so its property is read through
            // reflection.
            Assert.True((bool)copy.GetType("DORTEVO.App.Platform.AppPaths")!.GetProperty("InSnap")!.GetValue(null)!);
            return copy;
        }
        finally
        {
            // Cleared in finally, so no later code sees SNAP.
            Environment.SetEnvironmentVariable("SNAP", null);
        }
    }
}
