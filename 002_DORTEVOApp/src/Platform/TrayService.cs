/*
 * Keeps a tray icon and its menu in step with the VPN connection's phase. The constructor
 * subscribes to the connection's Phase and Entry changes. It then builds one of two trays: a
 * SnapTray fed with raw pixmaps when running inside the snap, or an Avalonia TrayIcon with a
 * native menu otherwise. Each change goes through Update, which works out the status text and the
 * toggle label and pushes them to whichever tray was built. Both icon variants are rendered from
 * application resources when the object is created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Platform;

public sealed class TrayService : IDisposable
{
    private readonly TrayIcon? _icon;
    private readonly SnapTray? _snapTray;
    private readonly ShellViewModel _shell;
    private readonly NativeMenuItem _status = new() { IsEnabled = false };
    private readonly NativeMenuItem _toggle = new();
    /// <summary>
    /// Field initializers run before the constructor body, so both icons are rendered from the
    /// current application's resources; a missing key yields a blank 64-pixel icon rather than an
    /// error.
    /// </summary>
    private readonly WindowIcon _on = Render("Logo");
    private readonly WindowIcon _off = Render("LogoMuted");

    public TrayService(ShellViewModel shell, Action showWindow, Action quit)
    {
        _shell = shell;
        // Only Phase and Entry refresh the tray, because the status text shows the phase and, when
        // connected, the entry's Place.
        shell.Connection.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ConnectionService.Phase) or nameof(ConnectionService.Entry)) Update();
        };

        // Inside the snap, the tray goes over StatusNotifier instead.
        if (AppPaths.InSnap)
        {
            // This path returns early, so _icon and the two menu items stay unused; Update decides
            // between the trays by whether _snapTray is set.
            _snapTray = new SnapTray(showWindow, () => shell.Home.ToggleCommand.ExecuteAsync(null), quit,
                Pixmaps("Logo"), Pixmaps("LogoMuted"));
            Update();
            return;
        }

        var open = new NativeMenuItem("Open DORTEVO");
        open.Click += (_, _) => showWindow();
        var exit = new NativeMenuItem("Quit DORTEVO");
        exit.Click += (_, _) => quit();

        _toggle.Click += (_, _) => shell.Home.ToggleCommand.ExecuteAsync(null);

        var menu = new NativeMenu();
        menu.Items.Add(_status);
        menu.Items.Add(_toggle);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(open);
        menu.Items.Add(exit);

        // The tray starts with the muted icon, and the Update call below then sets the real one.
        _icon = new TrayIcon { Icon = _off, Menu = menu, IsVisible = true };
        _icon.Clicked += (_, _) => showWindow();
        Update();
    }

    private void Update()
    {
        var c = _shell.Connection;

        // For example, Connected with an Entry whose Place is "Oslo" gives "Protected · Oslo"; a
        // null Entry leaves the text ending in "· ".
        var status = c.Phase switch
        {
            ConnectionPhase.Connected => $"Protected · {c.Entry?.Place}",
            ConnectionPhase.Connecting or ConnectionPhase.Reconnecting => "Connecting…",
            _ => "Not protected",
        };
        // A busy connection, whether connecting or reconnecting, also shows Disconnect rather
        // than Connect.
        var toggle = c.IsConnected || c.IsBusy ? "Disconnect" : "Connect";

        if (_snapTray is not null)
        {
            _snapTray.Update(status, toggle, c.IsConnected);
            return;
        }

        _status.Header = status;
        _toggle.Header = toggle;
        // The tooltip is built from the header set just above, so it always matches the menu's
        // status line.
        _icon!.ToolTipText = "DORTEVO · " + _status.Header;
        _icon.Icon = c.IsConnected ? _on : _off;
    }

    // Rendered from the app's resources rather than kept as a file.
    private static WindowIcon Render(string key) => new(RenderBitmap(key, 64));

    // StatusNotifier goes over D-Bus, which takes raw ARGB32 rather than a file path, so it's
    // rendered at 32 and 64 from the same resources.
    private static SnapTray.Pixmap[] Pixmaps(string key)
    {
        // The pixmaps are copies, so the bitmaps go once they are read.
        using RenderTargetBitmap large = RenderBitmap(key, 64), small = RenderBitmap(key, 32);
        return [SnapTray.ToPixmap(large), SnapTray.ToPixmap(small)];
    }

    /// <summary>
    /// At 96 DPI, one device-independent unit is one pixel, so the image fills exactly size by size
    /// pixels; with no application or a non-image resource, the bitmap comes back undrawn.
    /// </summary>
    private static RenderTargetBitmap RenderBitmap(string key, int size)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        if (Application.Current?.TryGetResource(key, null, out var raw) == true && raw is Avalonia.Media.IImage image)
        {
            using var context = bitmap.CreateDrawingContext();
            context.DrawImage(image, new Rect(0, 0, size, size));
        }
        return bitmap;
    }

    /// <summary>
    /// Only one of the two trays is ever created, so each is disposed through a null check.
    /// </summary>
    public void Dispose()
    {
        _icon?.Dispose();
        _snapTray?.Dispose();
    }
}
