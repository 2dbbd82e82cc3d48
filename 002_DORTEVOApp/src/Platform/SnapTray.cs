using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DORTEVO.App.Platform;

/// <summary>
/// The tray inside a snap, where the Avalonia tray icon isn't available: a StatusNotifierItem
/// with its menu on the session bus.
/// </summary>
public sealed class SnapTray : IDisposable
{
    /// <summary>One icon size as StatusNotifierItem takes it: ARGB32 in network byte order.</summary>
    public sealed record Pixmap(int Width, int Height, byte[] Data);

    private readonly Action _show;
    private readonly Func<Task> _toggle;
    private readonly Action _quit;
    private readonly Pixmap[] _on;
    private readonly Pixmap[] _off;

    public SnapTray(Action show, Func<Task> toggle, Action quit, Pixmap[] on, Pixmap[] off)
    {
        _show = show;
        _toggle = toggle;
        _quit = quit;
        _on = on;
        _off = off;
    }

    /// <summary>The tooltip, the menu's status and toggle items, and the icon.</summary>
    public void Update(string status, string toggle, bool connected)
    {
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
    }
}
