using System;
using System.Diagnostics;
using System.IO;
using DORTEVO.App.Services;
using DORTEVO.Core.Platform;

namespace DORTEVO.App.Platform;

/// <summary>
/// Desktop notifications, Linux style.
///
/// Avalonia has no cross-platform toast API. Inside a snap the notices travel
/// over D-Bus to the desktop's Notifications service; elsewhere they are handed
/// to the notify-send tool.
/// </summary>
public sealed class DesktopNotifier : INotifier
{
    /// <summary>D-Bus sender, used only when running inside a snap.</summary>
    readonly DBusNotifications? _dbus = AppPaths.InSnap ? new DBusNotifications() : null;

    /// <summary>
    /// Starts as null strings and DateTime.MinValue, so the first notice always passes the repeat
    /// check.
    /// </summary>
    private (string title, string message, DateTime at) _last;

    /// <inheritdoc />
    public void Notify(string title, string message)
    {
        // An identical notification repeated within three seconds is dropped.
        var now = DateTime.UtcNow;
        if (_last.title == title && _last.message == message && now - _last.at < TimeSpan.FromSeconds(3))
            return;
        // Only shown notices refresh the timestamp, so a repeat arriving every two seconds still
        // shows at most once per three seconds.
        _last = (title, message, now);
        LogSink.Instance.Append("notify", title);

        if (_dbus != null)
        {
            // Under snap, notify over D-Bus directly. The icon is the snap's
            // own SVG under meta/gui.
            var icon = AppPaths.SnapCurrentDirectory is { } cur
                ? Path.Combine(cur, "meta", "gui", "icon.svg")
                : "";
            _dbus.Send(new("DORTEVO", icon, title, message));
            return;
        }

        // Best-effort, and silent on a machine without the tool: notifications
        // are cosmetic.
        try
        {
            var psi = new ProcessStartInfo("notify-send")
            {
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("--app-name=DORTEVO");
            psi.ArgumentList.Add("--icon=dortevo");
            // ArgumentList passes title and message as separate arguments, with no shell quoting.
            psi.ArgumentList.Add(title);
            psi.ArgumentList.Add(message);
            // Disposing releases the handle without waiting for notify-send to exit.
            using var p = Process.Start(psi);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing outside a snap, where _dbus is null.
    /// </summary>
    public void Flush(TimeSpan timeout) => _dbus?.WaitSent(timeout);
}
