// Stands in for dortevo-svc, the privileged tunnel service that VpnHelper starts through pkexec
// (--user-socket PATH --owner-uid UID) and talks to over that Unix socket, one JSON object a
// line: requests {id, method, params}, replies {id, result} or {id, error: {code, message}},
// events {event, message}. It keeps the tunnel's hops and the bypassed addresses but moves no
// traffic. A client of any uid but the owner's gets the denied event. DORTEVO_SVC_PROTOCOLS
// (comma-separated, default all) names the protocols this build carries; a hop in any other
// answers error 3. SIGTERM sends service_stopping to every client before the socket closes.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string? socketPath = null;
uint? owner = null;
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--user-socket") socketPath = args[i + 1];
    else if (args[i] == "--owner-uid" && uint.TryParse(args[i + 1], out var uid)) owner = uid;
if (socketPath is null || owner is null)
{
    Console.Error.WriteLine("usage: dortevo-svc --user-socket PATH --owner-uid UID");
    return 2;
}

// The protocols of Core's Protocol enum, by their wire names.
string[] all = ["WIREGUARD", "V2RAY", "XRAY", "AMNEZIAWG", "HYSTERIA2"];
var carried = (Environment.GetEnvironmentVariable("DORTEVO_SVC_PROTOCOLS") is { Length: > 0 } list
    ? list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
    : all).ToHashSet(StringComparer.OrdinalIgnoreCase);

// The tunnel: entry first, exit last. Guarded by lock(hops).
var hops = new List<(string ServerId, string Protocol)>();
var bypassed = new HashSet<IPAddress>();
var clients = new List<(Socket Socket, StreamWriter Writer)>();

using var stop = new CancellationTokenSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });

File.Delete(socketPath);
using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(socketPath));
listener.Listen();
Console.Error.WriteLine($"dortevo-svc: listening on {socketPath} for uid {owner}, carrying {string.Join(',', carried)}");

try
{
    while (true) _ = Task.Run(ServeAsync(await listener.AcceptAsync(stop.Token)));
}
catch (OperationCanceledException) { }

Console.Error.WriteLine("dortevo-svc: stopping");
lock (clients)
    foreach (var (socket, writer) in clients)
    {
        Send(writer, new { @event = "service_stopping", message = "DORTEVO's tunnel service is stopping" });
        try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
    }
File.Delete(socketPath);
return 0;

Func<Task> ServeAsync(Socket socket) => async () =>
{
    using var stream = new NetworkStream(socket, ownsSocket: true);
    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    // Only the owner's processes get in, told by the peer's credentials (struct ucred: pid, uid, gid).
    var cred = new byte[12];
    socket.GetRawSocketOption(1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, cred);
    if (BitConverter.ToUInt32(cred, 4) != owner)
    {
        Send(writer, new { @event = "denied", message = "Only the user who started DORTEVO's tunnel service may use it." });
        return;
    }
    lock (clients) clients.Add((socket, writer));
    try
    {
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        while (await reader.ReadLineAsync() is { } line)
            if (!string.IsNullOrWhiteSpace(line)) Send(writer, Handle(line));
    }
    catch (IOException) { }
    finally { lock (clients) clients.Remove((socket, writer)); }
};

object Handle(string line)
{
    JsonNode? id = null;
    string? method = null;
    try
    {
        var request = JsonNode.Parse(line) as JsonObject ?? throw new Fail(1, "a request is a JSON object");
        id = request["id"]?.DeepClone();
        method = request["method"]?.GetValue<string>();
        var p = request["params"];
        lock (hops)
        {
            switch (method)
            {
                case "status":
                    break;
                case "connect":
                    var first = Hop(p);
                    hops.Clear();
                    hops.Add(first);
                    break;
                case "add_hop":
                    if (hops.Count == 0) throw new Fail(1, "There's no tunnel to add a hop to.");
                    hops.Add(Hop(p));
                    break;
                case "remove_hop":
                    if (hops.Count < 2) throw new Fail(1, "The tunnel has no hop to remove.");
                    hops.RemoveAt(hops.Count - 1);
                    break;
                case "disconnect":
                    hops.Clear();
                    break;
                case "bypass":
                    var addresses = (p?["addresses"] as JsonArray ?? throw new Fail(1, "addresses is missing"))
                        .Select(a => IPAddress.TryParse(a?.GetValue<string>(), out var ip) ? ip : throw new Fail(1, $"{a} isn't an address"))
                        .ToList();
                    bypassed.UnionWith(addresses);
                    break;
                default:
                    throw new Fail(1, $"unknown method {method}");
            }
            var added = method is "connect" or "add_hop" ? $" (last {hops[^1].ServerId} over {hops[^1].Protocol}, dns {p?["dns"]?.ToJsonString()})" : "";
            Console.Error.WriteLine($"dortevo-svc: {method}: {hops.Count} hop(s){added}, {bypassed.Count} bypassed");
            return new
            {
                id,
                result = new
                {
                    state = hops.Count > 0 ? "connected" : "disconnected",
                    hops = hops.Select(h => new { server_id = h.ServerId }),
                    message = hops.Count > 0 ? "Connected through " + string.Join(" then ", hops.Select(h => $"{h.ServerId} ({h.Protocol})")) : null,
                    needs_permission = (string?)null,
                    needs_setup = (string?)null,
                },
            };
        }
    }
    catch (Exception e) when (e is Fail or JsonException or InvalidOperationException or FormatException)
    {
        var code = e is Fail f ? f.Code : 1;
        Console.Error.WriteLine($"dortevo-svc: {method}: error {code}: {e.Message}");
        return new { id, error = new { code, message = e.Message } };
    }
}

// A hop as VpnHelper sends it: {hop: {protocol, server_id, handshake: {request: {private_key,
// uuid}, response: {addrs, data}}}, dns: [...]}.
(string, string) Hop(JsonNode? p)
{
    var hop = p?["hop"];
    var protocol = Text(hop, "protocol");
    var serverId = Text(hop, "server_id");
    var handshake = hop?["handshake"];
    Text(handshake?["request"], "private_key");
    Text(handshake?["request"], "uuid");
    Text(handshake?["response"], "data");
    if (handshake?["response"]?["addrs"] is not JsonArray { Count: > 0 } addrs || addrs.Any(a => a?.GetValue<string>() is not { Length: > 0 }))
        throw new Fail(1, "handshake.response.addrs is missing");
    if (p?["dns"] is not JsonArray dns || dns.Any(d => !IPAddress.TryParse(d?.GetValue<string>(), out _)))
        throw new Fail(1, "dns must be a list of addresses");
    if (!carried.Contains(protocol))
        throw new Fail(3, $"This build of DORTEVO's tunnel service doesn't carry {protocol}.");
    return (serverId, protocol);
}

static string Text(JsonNode? parent, string name) =>
    parent?[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : throw new Fail(1, $"{name} is missing");

void Send(StreamWriter writer, object message)
{
    try { lock (writer) writer.WriteLine(JsonSerializer.Serialize(message)); }
    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
}

sealed class Fail(int code, string message) : Exception(message)
{
    public int Code => code;
}
