/*
 * Posts freedesktop Notify calls over the session D-Bus, chaining each post onto one task so sends
 * run one at a time on a shared connection. Send appends to the chain under a lock. SendAsync
 * opens or replaces the connection as needed, writes the Notify message and waits up to the reply
 * timeout. WaitSent blocks until the posts queued so far are done, and errors go to the log
 * callback instead of the caller.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace DORTEVO.App.Platform;

/// <summary>
/// Sends desktop notifications over the session D-Bus directly.
/// Posts are queued and sent one after another over a reused connection;
/// a failure to notify is logged and swallowed, never thrown into whatever
/// triggered the notification.
/// </summary>
internal sealed class DBusNotifications
{
    private const string Service = "org.freedesktop.Notifications";
    private const string ObjectPath = "/org/freedesktop/Notifications";
    internal const int ExpireMs = 10_000;

    private readonly Func<string?> _address;
    private readonly TimeSpan _replyTimeout;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Only SendAsync touches this, and the queue runs one SendAsync at a time, so it needs no
    /// lock.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// Tail of the send chain, replaced under _gate on each Send.
    /// </summary>
    private Task _queue = Task.CompletedTask;

    public DBusNotifications()
        : this(() => Address.Session,
               TimeSpan.FromSeconds(5),
               text => DORTEVO.App.Services.LogSink.Instance.Append("WRN Notify", text))
    {
    }

    internal DBusNotifications(Func<string?> address, TimeSpan replyTimeout, Action<string> log)
    {
        _address = address;
        _replyTimeout = replyTimeout;
        _log = log;
    }

    internal sealed record Notice(string AppName, string Icon, string Title, string Message);

    public void Send(Notice notice)
    {
        // Unwrap makes the new tail wait for SendAsync to finish, not merely start. ContinueWith
        // runs even if the previous task faulted, so one failure does not stall later posts.
        lock (_gate)
            _queue = _queue.ContinueWith(_ => SendAsync(notice), TaskScheduler.Default).Unwrap();
    }

    /// <summary>Waits for posts already queued.</summary>
    public bool WaitSent(TimeSpan timeout)
    {
        Task pending;
        lock (_gate)
            pending = _queue;
        // Waits on a snapshot of the tail, so posts queued after the lock are not covered. Returns
        // false on timeout.
        return pending.Wait(timeout);
    }

    private async Task SendAsync(Notice notice)
    {
        try
        {
            // A connection whose disconnect task has already completed is dropped, so the next
            // step reconnects.
            if (_connection is { } stale && stale.DisconnectedAsync().IsCompleted)
            {
                _connection = null;
                stale.Dispose();
            }
            var connection = _connection ?? await ConnectAsync().ConfigureAwait(false);
            _connection = connection;
            // WaitAsync only limits how long the caller waits. A timeout lands in the general
            // catch and keeps the connection.
            await connection.CallMethodAsync(CreateNotify(connection, notice))
                .WaitAsync(_replyTimeout)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DisconnectedException or ObjectDisposedException)
        {
            // Drop the broken connection so the next post reconnects.
            if (_connection is { } c)
            {
                _connection = null;
                c.Dispose();
            }
            _log("notification: " + ex.Message);
        }
        catch (Exception ex)
        {
            _log("notification: " + ex.Message);
        }
    }

    private async Task<Connection> ConnectAsync()
    {
        var address = _address() ?? throw new InvalidOperationException("no session bus address");
        var connection = new Connection(address);
        try
        {
            await connection.ConnectAsync().AsTask().WaitAsync(_replyTimeout).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A failed or timed-out connect is disposed before the error goes back to SendAsync.
            connection.Dispose();
            throw;
        }
    }

    private static MessageBuffer CreateNotify(Connection connection, Notice notice)
    {
        using var writer = connection.GetMessageWriter();
        // Signature order: app name, replaces_id, icon, summary, body, actions, hints, expire
        // timeout.
        writer.WriteMethodCallHeader(Service, ObjectPath, Service, "Notify", "susssasa{sv}i");
        writer.WriteString(notice.AppName);
        writer.WriteUInt32(0); // replaces_id 0: always a new notification
        writer.WriteString(notice.Icon);
        writer.WriteString(notice.Title);
        writer.WriteString(notice.Message);
        writer.WriteArray(Array.Empty<string>()); // no actions
        writer.WriteDictionaryEnd(writer.WriteDictionaryStart()); // no hints
        writer.WriteInt32(ExpireMs);
        return writer.CreateMessage();
    }
}
