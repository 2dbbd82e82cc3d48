/*
 * Bundles a server and its id with protocol, network, connection id and handshake.
 */
namespace DORTEVO.Core.Models;

public sealed record Credentials(
    string ServerId,
    Server Server,
    string Protocol,
    string Network,
    string ConnectionId,
    ConnectionHandshake ConnectionHandshake);
