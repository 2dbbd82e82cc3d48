using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace DORTEVO.App.Platform;

/// <summary>
/// The tray inside a snap, where the Avalonia tray icon isn't available: a StatusNotifierItem
/// with its menu on the session bus.
/// </summary>
public sealed class SnapTray : IDisposable
{
    /// <summary>One icon size as StatusNotifierItem takes it: ARGB32 in network byte order.</summary>
    public sealed record Pixmap(int Width, int Height, byte[] Data);

    private const string ItemPath = "/StatusNotifierItem";
    private const string ItemInterface = "org.kde.StatusNotifierItem";
    private const string MenuPath = "/MenuBar";
    private const string MenuInterface = "com.canonical.dbusmenu";
    private const string Properties = "org.freedesktop.DBus.Properties";
    private const string Watcher = "org.kde.StatusNotifierWatcher";

    // The menu's item ids: 0 is the root, and its entries mirror the tray menu outside the snap.
    private const int StatusId = 1, ToggleId = 2, SeparatorId = 3, OpenId = 4, QuitId = 5;
    private static readonly int[] Entries = [StatusId, ToggleId, SeparatorId, OpenId, QuitId];
    private static readonly string[] ItemProperties = ["Category", "Id", "Title", "Status", "IconPixmap", "ToolTip", "ItemIsMenu", "Menu"];
    private static readonly string[] MenuProperties = ["Version", "TextDirection", "Status"];

    private sealed record State(string Status, string Toggle, bool Connected);

    private readonly Action _show;
    private readonly Func<Task> _toggle;
    private readonly Action _quit;
    private readonly Pixmap[] _on;
    private readonly Pixmap[] _off;
    private readonly Action<string> _log;
    private Connection? _connection;
    // Bus calls arrive on the connection's thread and Update on any thread, so the state is
    // replaced whole rather than changed in place.
    private volatile State _state = new("", "Connect", false);
    private volatile bool _ready;

    public SnapTray(Action show, Func<Task> toggle, Action quit, Pixmap[] on, Pixmap[] off)
        : this(show, toggle, quit, on, off, Address.Session,
               text => DORTEVO.App.Services.LogSink.Instance.Append("WRN Tray", text))
    {
    }

    internal SnapTray(Action show, Func<Task> toggle, Action quit, Pixmap[] on, Pixmap[] off,
        string? address, Action<string> log)
    {
        _show = show;
        _toggle = toggle;
        _quit = quit;
        _on = on;
        _off = off;
        _log = log;
        // Not awaited: a tray that can't reach the bus is logged, and the program runs without it.
        _ = StartAsync(address);
    }

    /// <summary>The tooltip, the menu's status and toggle items, and the icon.</summary>
    public void Update(string status, string toggle, bool connected)
    {
        var old = _state;
        _state = new State(status, toggle, connected);
        // Before the item is on the bus there is nobody to tell; hosts read the state when it
        // registers.
        if (!_ready || _connection is not { } bus) return;
        if (connected != old.Connected) Signal(bus, "NewIcon");
        if (status != old.Status) Signal(bus, "NewToolTip");
        // The menu's shape never changes, so only the status and toggle items are sent again.
        var writer = bus.GetMessageWriter();
        writer.WriteSignalHeader(null, MenuPath, MenuInterface, "ItemsPropertiesUpdated", "a(ia{sv})a(ias)");
        WriteItems(ref writer, [StatusId, ToggleId]);
        writer.WriteArrayEnd(writer.WriteArrayStart(DBusType.Struct));
        bus.TrySendMessage(writer.CreateMessage());
    }

    private async Task StartAsync(string? address)
    {
        try
        {
            var bus = _connection = new Connection(address ?? throw new InvalidOperationException("no session bus address"));
            await bus.ConnectAsync();
            bus.AddMethodHandlers([new Handler(ItemPath, HandleItem), new Handler(MenuPath, HandleMenu)]);
            _ready = true;
            // A watcher that starts after the program, or comes back with the panel, gets the
            // item again.
            await bus.AddMatchAsync(
                new MatchRule { Type = MessageType.Signal, Sender = Connection.DBusServiceName, Member = "NameOwnerChanged", Arg0 = Watcher },
                (message, _) =>
                {
                    var reader = message.GetBodyReader();
                    reader.ReadString();
                    reader.ReadString();
                    return reader.ReadString();
                },
                (error, owner, _, _) =>
                {
                    if (error is null && owner.Length > 0) _ = RegisterAsync(bus);
                },
                null, null, false, ObserverFlags.None);
            await RegisterAsync(bus);
        }
        catch (Exception ex)
        {
            _log("tray: " + ex.Message);
        }
    }

    private async Task RegisterAsync(Connection bus)
    {
        try
        {
            // The item goes by the connection's own name; watchers look for it at /StatusNotifierItem.
            await bus.CallMethodAsync(Register(bus));
        }
        catch (DBusException ex)
        {
            // Without a watcher there's no tray to show in yet; the match above waits for one.
            _log("tray: no StatusNotifierWatcher: " + ex.Message);
        }
    }

    private static MessageBuffer Register(Connection bus)
    {
        using var writer = bus.GetMessageWriter();
        writer.WriteMethodCallHeader(Watcher, "/StatusNotifierWatcher", Watcher, "RegisterStatusNotifierItem", "s");
        writer.WriteString(bus.UniqueName!);
        return writer.CreateMessage();
    }

    private void HandleItem(MethodContext context)
    {
        switch (context.Request.InterfaceAsString, context.Request.MemberAsString)
        {
            case (Properties, _):
                HandleProperties(context, ItemProperties);
                break;
            case (ItemInterface, "Activate"):
                Dispatcher.UIThread.Post(_show);
                Reply(context);
                break;
            // The host opens the menu itself, and the other gestures mean nothing here.
            case (ItemInterface, "ContextMenu" or "SecondaryActivate" or "Scroll"):
                Reply(context);
                break;
            default:
                context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", "no such method");
                break;
        }
    }

    private void HandleMenu(MethodContext context)
    {
        var reader = context.Request.GetBodyReader();
        switch (context.Request.InterfaceAsString, context.Request.MemberAsString)
        {
            case (Properties, _):
                HandleProperties(context, MenuProperties);
                break;
            case (MenuInterface, "GetLayout"):
                var parent = reader.ReadInt32();
                // One revision for good: the items change their properties, never the layout.
                Reply(context, "u(ia{sv}av)", (ref MessageWriter w) => { w.WriteUInt32(1); WriteLayout(ref w, parent); });
                break;
            case (MenuInterface, "GetGroupProperties"):
                var ids = reader.ReadArrayOfInt32();
                Reply(context, "a(ia{sv})", (ref MessageWriter w) => WriteItems(ref w, ids));
                break;
            case (MenuInterface, "Event"):
                Clicked(reader.ReadInt32(), reader.ReadString());
                Reply(context);
                break;
            // GTK hosts send their clicks in groups: (id, event, data, time) each.
            case (MenuInterface, "EventGroup"):
                var events = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(events))
                {
                    reader.AlignStruct();
                    Clicked(reader.ReadInt32(), reader.ReadString());
                    reader.ReadVariantValue();
                    reader.ReadUInt32();
                }
                Reply(context, "ai", (ref MessageWriter w) => w.WriteArray(Array.Empty<int>()));
                break;
            // Nothing needs fetching before the menu opens: changes are signalled as they happen.
            case (MenuInterface, "AboutToShow"):
                Reply(context, "b", (ref MessageWriter w) => w.WriteBool(false));
                break;
            case (MenuInterface, "AboutToShowGroup"):
                Reply(context, "aiai", (ref MessageWriter w) => { w.WriteArray(Array.Empty<int>()); w.WriteArray(Array.Empty<int>()); });
                break;
            default:
                context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", "no such method");
                break;
        }
    }

    private void Clicked(int id, string eventId)
    {
        Action? action = id switch { ToggleId => () => _toggle(), OpenId => _show, QuitId => _quit, _ => null };
        if (eventId == "clicked" && action is not null) Dispatcher.UIThread.Post(action);
    }

    private void HandleProperties(MethodContext context, string[] names)
    {
        var reader = context.Request.GetBodyReader();
        reader.ReadString();
        var menu = names == MenuProperties;
        switch (context.Request.MemberAsString)
        {
            case "Get" when reader.ReadString() is var name && names.Contains(name):
                Reply(context, "v", (ref MessageWriter w) => WriteProperty(ref w, name, menu));
                break;
            case "GetAll":
                Reply(context, "a{sv}", (ref MessageWriter w) =>
                {
                    var dict = w.WriteDictionaryStart();
                    foreach (var each in names)
                    {
                        w.WriteDictionaryEntryStart();
                        w.WriteString(each);
                        WriteProperty(ref w, each, menu);
                    }
                    w.WriteDictionaryEnd(dict);
                });
                break;
            default:
                context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", "no such property");
                break;
        }
    }

    private void WriteProperty(ref MessageWriter writer, string name, bool menu)
    {
        var state = _state;
        switch (name)
        {
            case "Status": writer.WriteVariantString(menu ? "normal" : "Active"); break;
            case "Category": writer.WriteVariantString("ApplicationStatus"); break;
            case "Id": writer.WriteVariantString("dortevo"); break;
            case "Title": writer.WriteVariantString("DORTEVO"); break;
            case "ItemIsMenu": writer.WriteVariantBool(false); break;
            case "Menu": writer.WriteVariantObjectPath(MenuPath); break;
            case "Version": writer.WriteVariantUInt32(3); break;
            case "TextDirection": writer.WriteVariantString("ltr"); break;
            case "IconPixmap":
                writer.WriteSignature("a(iiay)");
                WritePixmaps(ref writer, state.Connected ? _on : _off);
                break;
            case "ToolTip":
                // Icon name, icon, title and text; the text is the status the menu shows too.
                writer.WriteSignature("(sa(iiay)ss)");
                writer.WriteStructureStart();
                writer.WriteString("");
                WritePixmaps(ref writer, []);
                writer.WriteString("DORTEVO");
                writer.WriteString(state.Status);
                break;
        }
    }

    private static void WritePixmaps(ref MessageWriter writer, Pixmap[] pixmaps)
    {
        var array = writer.WriteArrayStart(DBusType.Struct);
        foreach (var pixmap in pixmaps)
        {
            writer.WriteStructureStart();
            writer.WriteInt32(pixmap.Width);
            writer.WriteInt32(pixmap.Height);
            writer.WriteArray(pixmap.Data);
        }
        writer.WriteArrayEnd(array);
    }

    // One item with its children; only the root has any.
    private void WriteLayout(ref MessageWriter writer, int id)
    {
        writer.WriteStructureStart();
        writer.WriteInt32(id);
        writer.WriteDictionary(Item(id));
        var children = writer.WriteArrayStart(DBusType.Variant);
        foreach (var child in id == 0 ? Entries : [])
        {
            writer.WriteSignature("(ia{sv}av)");
            WriteLayout(ref writer, child);
        }
        writer.WriteArrayEnd(children);
    }

    private void WriteItems(ref MessageWriter writer, int[] ids)
    {
        var items = writer.WriteArrayStart(DBusType.Struct);
        foreach (var id in ids)
        {
            writer.WriteStructureStart();
            writer.WriteInt32(id);
            writer.WriteDictionary(Item(id));
        }
        writer.WriteArrayEnd(items);
    }

    private Dictionary<string, VariantValue> Item(int id) => id switch
    {
        0 => new() { ["children-display"] = "submenu" },
        StatusId => new() { ["label"] = _state.Status, ["enabled"] = false },
        ToggleId => new() { ["label"] = _state.Toggle },
        SeparatorId => new() { ["type"] = "separator" },
        OpenId => new() { ["label"] = "Open DORTEVO" },
        QuitId => new() { ["label"] = "Quit DORTEVO" },
        _ => new(),
    };

    private static void Signal(Connection bus, string member)
    {
        using var writer = bus.GetMessageWriter();
        writer.WriteSignalHeader(null, ItemPath, ItemInterface, member, null);
        bus.TrySendMessage(writer.CreateMessage());
    }

    private delegate void Body(ref MessageWriter writer);

    private static void Reply(MethodContext context, string? signature = null, Body? body = null)
    {
        var writer = context.CreateReplyWriter(signature!);
        body?.Invoke(ref writer);
        context.Reply(writer.CreateMessage());
    }

    private sealed class Handler(string path, Action<MethodContext> handle) : IMethodHandler
    {
        public string Path => path;

        // The handlers only read the state and post to the UI thread, so they run in place.
        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            handle(context);
            return default;
        }
    }

    /// <summary>Copies a rendered bitmap into StatusNotifierItem's ARGB32 layout.</summary>
    public static Pixmap ToPixmap(RenderTargetBitmap bitmap)
    {
        var size = bitmap.PixelSize;
        var stride = size.Width * 4;
        var bgra = new byte[stride * size.Height];
        unsafe
        {
            fixed (byte* p = bgra)
                bitmap.CopyPixels(new PixelRect(size), (nint)p, bgra.Length, stride);
        }
        var argb = new byte[bgra.Length];
        for (var i = 0; i < bgra.Length; i += 4)
        {
            argb[i] = bgra[i + 3];
            argb[i + 1] = bgra[i + 2];
            argb[i + 2] = bgra[i + 1];
            argb[i + 3] = bgra[i];
        }
        return new Pixmap(size.Width, size.Height, argb);
    }

    public void Dispose()
    {
        // Closing the connection drops its name, and the watcher takes the item off the tray.
        _connection?.Dispose();
    }
}
