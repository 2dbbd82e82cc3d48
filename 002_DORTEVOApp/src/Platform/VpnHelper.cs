/*
 * Drives a privileged tunnel helper over a Unix domain socket, using one JSON object per line.
 * Each public operation goes through CallAsync. CallAsync first makes sure a connection exists:
 * the system socket when a service is installed, otherwise an existing user socket, otherwise the
 * helper is launched through pkexec and the user socket is polled. It then registers a
 * TaskCompletionSource under a fresh id, writes the request under _lock and waits up to 90
 * seconds. Each connection gets a background ReadLoopAsync. That loop raises TunnelEvent for event
 * lines and completes or faults the pending call whose id matches each reply. When the stream
 * ends, it fails whatever is still pending and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DORTEVO.Core.Api;
using DORTEVO.Core.Platform;

namespace DORTEVO.App.Platform;

/// <summary>
/// Talks to the <c>dortevo-svc</c> helper over a Unix socket: JSON requests matched by id,
/// plus the helper's asynchronous event lines.
/// </summary>
public sealed class VpnHelper : IVpnHelper, IAsyncDisposable
{
    /// <summary>
    /// The effective user id is passed to the helper as --owner-uid.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    private readonly ILogger<VpnHelper> _log;

    // The helper's error codes: 2 is needs_setup, 3 an unusable server.
    private const int NeedsSetupCode = 2;
    private const int UnusableServerCode = 3;

    /// <summary>
    /// This lock serialises both connecting and writing, so request lines never interleave and
    /// concurrent callers never start two helpers.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Guarded by lock(_pending) because the read loop removes entries from another thread.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// How long to keep retrying the system socket before reporting the service as not running.
    /// </summary>
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);

    // Where system installation puts the unit.
    private static readonly string[] UnitPaths =
    [
        "/usr/lib/systemd/system/dortevo-svc.service",
        "/etc/systemd/system/dortevo-svc.service",
    ];
    /// <summary>
    /// Incremented with Interlocked, so the first request id is 1 and ids never repeat within the
    /// process.
    /// </summary>
    private long _nextId;
    private Socket? _socket;
    private NetworkStream? _stream;
    /// <summary>
    /// These three fields are set together in TryConnectAsync and cleared together in Close.
    /// </summary>
    private StreamWriter? _writer;
    /// <summary>The helper's "denied" message, if that's why the connection was lost; the
    /// requests still pending fail with it.</summary>
    private string? _denied;

    public VpnHelper(ILogger<VpnHelper> log) => _log = log;

    /// <summary>
    /// Raised on the read loop's thread pool thread, not the UI thread; besides the helper's own
    /// events, it also carries a synthesized "helper_lost".
    /// </summary>
    public event EventHandler<(string Event, string Message)>? TunnelEvent;

    public bool IsInstalled => ServiceInstalled;

    /// <summary>
    /// Inside the snap the service always counts as installed; elsewhere it counts only if either
    /// unit file exists.
    /// </summary>
    public static bool ServiceInstalled => AppPaths.InSnap || UnitPaths.Any(File.Exists);

    public Task<TunnelStatus> ConnectAsync(HopRequest hop, IReadOnlyList<string> dns, CancellationToken ct = default) =>
        CallAsync("connect", new { hop = Hop(hop), dns }, ct);

    public Task BypassAsync(IReadOnlyList<string> addresses, CancellationToken ct = default) =>
        CallAsync("bypass", new { addresses }, ct);

    public Task<TunnelStatus> AddHopAsync(HopRequest hop, IReadOnlyList<string> dns, CancellationToken ct = default) =>
        CallAsync("add_hop", new { hop = Hop(hop), dns }, ct);

    public Task<TunnelStatus> RemoveHopAsync(CancellationToken ct = default) =>
        CallAsync("remove_hop", null, ct);

    /// <summary>
    /// Without a live socket, this answers Disconnected instead of connecting, so disconnecting
    /// never launches the helper or a password prompt.
    /// </summary>
    public async Task<TunnelStatus> DisconnectAsync(CancellationToken ct = default) =>
        _socket is { Connected: true }
            ? await CallAsync("disconnect", null, ct)
            : new TunnelStatus(TunnelState.Disconnected, [], null);

    /// <summary>
    /// This only reaches the helper if a connection exists, the system socket is present or the
    /// user socket of a helper started earlier answers, so a status poll never prompts.
    /// </summary>
    public async Task<TunnelStatus> StatusAsync(CancellationToken ct = default) =>
        _socket is { Connected: true } || File.Exists(AppPaths.SystemSocketPath) ||
        (File.Exists(AppPaths.UserSocketPath) && await TryConnectAsync(AppPaths.UserSocketPath, TimeSpan.FromSeconds(3), ct))
            ? await CallAsync("status", null, ct)
            : new TunnelStatus(TunnelState.Disconnected, [], null);

    public async Task CheckReadyAsync(CancellationToken ct = default)
    {
        if (!AppPaths.InSnap) return;

        TunnelStatus status;
        // Caller cancellation also fires CallAsync's timeout registration, which faults the call
        // with TimeoutException; here that is turned back into a cancellation.
        try { status = await CallAsync("status", null, ct); }
        catch (TimeoutException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }

        // The helper says what's missing.
        if (status.NeedsSetup is { } setup) throw new HelperUnavailableException(setup);
        // needs_setup is checked before needs_permission; the permission value is the interface
        // name appended to the snap connect command.
        if (status.NeedsPermission is { } grant)
            throw new HelperUnavailableException(
                $"DORTEVO needs permission to manage the network. Run: sudo snap connect {AppPaths.SnapInstanceName ?? "dortevo"}:{grant}");
    }

    /// <summary>
    /// Converts the hop into the snake_case shape the helper reads, with the protocol sent as its
    /// enum name.
    /// </summary>
    private static object Hop(HopRequest hop) => new
    {
        protocol = hop.Protocol.ToString(),
        server_id = hop.ServerId,
        handshake = new
        {
            request = new { private_key = hop.Handshake.Request.PrivateKey, uuid = hop.Handshake.Request.Uuid },
            response = new { addrs = hop.Handshake.Response.Addrs, data = hop.Handshake.Response.Data },
        },
    };

    /// <summary>After a snap refresh, drops the connection and reports that the app is
    /// restarting rather than going on with the request.</summary>
    private void RefuseAfterSnapRefresh()
    {
        if (!AppPaths.InSnap || !Services.SnapRefresh.Check()) return;
        Close();
        throw new HelperUnavailableException("DORTEVO was updated and is restarting.");
    }

    private async Task<TunnelStatus> CallAsync(string method, object? parameters, CancellationToken ct)
    {
        // The check runs again after connecting, because connecting can wait for the service or a
        // password prompt, and a refresh may land in between.
        RefuseAfterSnapRefresh();
        await EnsureConnectedAsync(ct);
        RefuseAfterSnapRefresh();

        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so completing this from the read loop never runs the
        // caller's code on the reader's thread and stalls reading.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the line is sent, so a reply that arrives at once still
        // finds it.
        lock (_pending) _pending[id] = tcs;

        // The line has the shape {"id":…,"method":…,"params":…}; params is null for methods
        // without arguments.
        var line = JsonSerializer.Serialize(new { id, method, @params = parameters }, ApiTransport.Json);
        Services.LogSink.Instance.Append("rpc-out", method); // only the method: the parameters carry keys

        await _lock.WaitAsync(ct);
        try
        {
            // The read loop closes a connection that ends, which may have happened since it was made.
            var writer = _writer ?? throw new IOException("dortevo-svc closed the connection");
            await writer.WriteLineAsync(line);
            await writer.FlushAsync(ct);
        }
        finally { _lock.Release(); }

        // Both the 90-second timeout and the caller's token fire this registration; it removes the
        // entry so that a late reply is ignored by the read loop.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(CallTimeout);
        await using var _ = timeout.Token.Register(() =>
        {
            lock (_pending) _pending.Remove(id);
            tcs.TrySetException(new TimeoutException($"dortevo-svc didn't answer {method}"));
        });

        var result = await tcs.Task;
        // A reply without "result" gives a default element, which ParseStatus reads as
        // Disconnected with no hops.
        return ParseStatus(result);
    }

    /// <summary>
    /// An unknown or missing state maps to Disconnected. For example,
    /// {"state":"connected","hops":[{"server_id":"a"},{}]} gives Connected with hops ["a"], because
    /// a hop without a string server_id is skipped.
    /// </summary>
    private static TunnelStatus ParseStatus(JsonElement e)
    {
        var state = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("state", out var s) ? s.GetString() : null;
        var hops = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("hops", out var harr) && harr.ValueKind == JsonValueKind.Array)
            foreach (var h in harr.EnumerateArray())
                if (h.TryGetProperty("server_id", out var sid) && sid.GetString() is { } name) hops.Add(name);
        var message = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) ? m.GetString() : null;

        var mapped = state switch
        {
            "connected" => TunnelState.Connected,
            "connecting" => TunnelState.Connecting,
            "failed" => TunnelState.Failed,
            _ => TunnelState.Disconnected,
        };

        return new TunnelStatus(mapped, hops, message,
            OptionalString(e, "needs_permission"), OptionalString(e, "needs_setup"));
    }

    /// <summary>
    /// An empty string counts as absent, so an empty needs_setup never raises
    /// HelperUnavailableException.
    /// </summary>
    private static string? OptionalString(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    // -- Connection management ----------------------------------------------

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // This fast path skips the lock; the check is repeated under the lock because another
        // caller may have connected in the meantime.
        if (_socket is { Connected: true }) return;

        await _lock.WaitAsync(ct);
        try
        {
            if (_socket is { Connected: true }) return;
            // Drops a socket that is no longer connected, so its stale writer and stream are not
            // reused.
            Close();

            if (IsInstalled)
            {
                if (await TryConnectAsync(AppPaths.SystemSocketPath, ServiceWait, ct)) return;
                // Inside the snap, the service is named after the instance.
                var unit = AppPaths.SnapInstanceName ?? "dortevo";
                throw new HelperUnavailableException(AppPaths.InSnap
                    ? $"DORTEVO's tunnel service isn't running. Check it with: snap services {unit} and snap connections {unit}"
                    : "DORTEVO's tunnel service isn't running. Start it with: sudo systemctl enable --now dortevo-svc");
            }

            // Not set up: a connection that's still there (it came up somewhere else), else
            // ask for the password once and use that connection from then on.
            if (File.Exists(AppPaths.UserSocketPath) &&
                await TryConnectAsync(AppPaths.UserSocketPath, TimeSpan.FromSeconds(3), ct)) return;

            // The lock is held through the whole elevation wait, so concurrent calls queue behind
            // it and only one pkexec is started.
            using var pkexec = StartElevated();
            if (!await WaitForElevatedAsync(pkexec, ct))
                throw new OperationCanceledException("DORTEVO's tunnel service didn't start. Was the password prompt cancelled?");
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Waits for the elevated helper to come up, or for pkexec to give up or be answered "no".
    /// Ten minutes leaves time to answer the password prompt.
    /// </summary>
    private async Task<bool> WaitForElevatedAsync(Process? pkexec, CancellationToken ct)
    {
        // Each round tries the socket for up to 2 seconds. Once pkexec has exited or could not
        // start, one last 3-second try decides the result.
        var giveUp = DateTime.UtcNow + TimeSpan.FromMinutes(10);
        while (DateTime.UtcNow < giveUp)
        {
            if (await TryConnectAsync(AppPaths.UserSocketPath, TimeSpan.FromSeconds(2), ct)) return true;
            // Declined or dismissed - no point waiting out the rest of it.
            if (pkexec is null || pkexec.HasExited)
                return await TryConnectAsync(AppPaths.UserSocketPath, TimeSpan.FromSeconds(3), ct);
        }
        return false;
    }

    /// <summary>
    /// Process.Start may return null; WaitForElevatedAsync treats that the same as pkexec having
    /// already exited.
    /// </summary>
    private Process? StartElevated()
    {
        var helper = HelperPath();
        if (!File.Exists(helper)) throw new FileNotFoundException("dortevo-svc is missing", helper);

        _log.LogInformation("helper: starting dortevo-svc through pkexec");
        // No internal text agent: the password is asked through the desktop's agent.
        var psi = new ProcessStartInfo("pkexec") { UseShellExecute = false };
        psi.ArgumentList.Add("--disable-internal-agent");
        psi.ArgumentList.Add(helper);
        psi.ArgumentList.Add("--user-socket");
        psi.ArgumentList.Add(AppPaths.UserSocketPath);
        psi.ArgumentList.Add("--owner-uid");
        psi.ArgumentList.Add(geteuid().ToString(CultureInfo.InvariantCulture));
        return Process.Start(psi);
    }

    /// <summary>
    /// Prefers the copy next to the app, then the system path; if neither exists, it returns the
    /// app-directory path, which StartElevated then reports as missing.
    /// </summary>
    private static string HelperPath()
    {
        foreach (var candidate in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "dortevo-svc"),
            "/usr/lib/dortevo/dortevo-svc",
        })
            if (File.Exists(candidate)) return candidate;
        return Path.Combine(AppContext.BaseDirectory, "dortevo-svc");
    }

    /// <summary>
    /// Failed attempts other than caller cancellation are swallowed and retried every 300 ms until
    /// the deadline; against a missing socket, a 3-second window gives roughly ten attempts.
    /// </summary>
    private async Task<bool> TryConnectAsync(string path, TimeSpan max, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + max;
        while (DateTime.UtcNow < deadline)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                // Bounded, so a helper that has stopped accepting doesn't leave this waiting.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attempt.CancelAfter(2_000);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), attempt.Token);

                // A new connection starts with no denial. The stream does not own the socket,
                // because Close disposes each of the three separately.
                _denied = null;
                _socket = socket;
                _stream = new NetworkStream(socket, ownsSocket: false);
                _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = false };
                // The loop receives its own stream so that, when it ends, it can tell whether it
                // still belongs to the current connection.
                var reader = _stream;
                _ = Task.Run(() => ReadLoopAsync(reader));
                _log.LogInformation("helper: connected to {Path}", path);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                socket.Dispose();
                throw;
            }
            catch (Exception)
            {
                socket.Dispose();
            }

            await Task.Delay(300, ct);
        }
        return false;
    }

    private async Task ReadLoopAsync(NetworkStream stream)
    {
        try
        {
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, leaveOpen: true);
            while (true)
            {
                // Null means the helper closed its end of the stream.
                var line = await reader.ReadLineAsync();
                if (line is null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A line that is not valid JSON throws out of the loop, and the finally block then
                // treats the connection as closed.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                if (root.TryGetProperty("event", out var ev))
                {
                    var message = root.TryGetProperty("message", out var em) ? em.GetString() ?? "" : "";
                    Services.LogSink.Instance.Append("svc-event", $"{ev.GetString()}: {message}");
                    // The denial is recorded first, so the calls failed below get
                    // UnauthorizedAccessException with this message, and no helper_lost is raised.
                    if (ev.GetString() == "denied") _denied = message;
                    TunnelEvent?.Invoke(this, (ev.GetString() ?? "", message));
                    continue;
                }

                // Lines without a numeric id are ignored.
                if (!root.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id)) continue;

                TaskCompletionSource<JsonElement>? pending;
                // No entry is found when the call has already timed out or the id is unknown; the
                // reply is then dropped.
                lock (_pending) _pending.Remove(id, out pending);
                if (pending is null) continue;

                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                {
                    // The helper's own failures, told apart by code rather than by message text.
                    var code = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var ci) ? ci : -1;
                    // Code 2 is mapped only inside the snap; elsewhere it falls through to
                    // InvalidOperationException. A missing or non-numeric code counts as -1.
                    if (AppPaths.InSnap && code == NeedsSetupCode && err.TryGetProperty("message", out var nm) && nm.ValueKind == JsonValueKind.String)
                        pending.TrySetException(new HelperUnavailableException(nm.GetString()));
                    else if (code == UnusableServerCode)
                        pending.TrySetException(new UnusableServerException(err.TryGetProperty("message", out var um) ? um.GetString() ?? "" : ""));
                    else
                        pending.TrySetException(new InvalidOperationException(
                            err.TryGetProperty("message", out var m) ? m.GetString() : "dortevo-svc failed"));
                }
                else
                {
                    // The result is cloned because the document is disposed at the end of this
                    // iteration.
                    pending.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogInformation("helper: connection closed: {Error}", ex.Message);
        }
        finally
        {
            TaskCompletionSource<JsonElement>[] orphaned;
            lock (_pending)
            {
                // The pending calls are snapshotted under the lock and faulted outside it.
                orphaned = [.. _pending.Values];
                _pending.Clear();
            }
            foreach (var p in orphaned)
                p.TrySetException(
                    _denied is { } why ? new UnauthorizedAccessException(why) :
                    new IOException("dortevo-svc closed the connection"));

            // Only the current connection closing is news, and not when it was a denial.
            if (ReferenceEquals(_stream, stream))
            {
                Close();
                if (_denied is null)
                    TunnelEvent?.Invoke(this, ("helper_lost", "DORTEVO's tunnel service stopped"));
            }
        }
    }

    /// <summary>
    /// The fields are cleared before disposing, so a read loop ended by this Close sees no matching
    /// stream and raises no helper_lost; errors while disposing are ignored.
    /// </summary>
    private void Close()
    {
        var writer = _writer; var stream = _stream; var socket = _socket;
        _writer = null; _stream = null; _socket = null;
        try { writer?.Dispose(); } catch { }
        try { stream?.Dispose(); } catch { }
        try { socket?.Dispose(); } catch { }
    }

    /// <summary>
    /// Closing the connection ends the read loop, which fails any pending calls with IOException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Close();
        _lock.Dispose();
        return ValueTask.CompletedTask;
    }
}
