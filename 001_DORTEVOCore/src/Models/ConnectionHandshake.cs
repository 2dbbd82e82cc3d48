/*
 * Immutable records pair a handshake request (private key and uuid) with its response of addresses
 * and data.
 */
using System.Collections.Generic;

namespace DORTEVO.Core.Models;

public sealed record HandshakeRequest(string PrivateKey, string Uuid);

public sealed record HandshakeResponse(IReadOnlyList<string> Addrs, string Data);

public sealed record ConnectionHandshake(HandshakeRequest Request, HandshakeResponse Response);
