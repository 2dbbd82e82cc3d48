namespace DORTEVO.Core.Models;

/// <summary>
/// The credential a control plane hands back when it issues. Hold the <see cref="Token"/> in a session and
/// forget it — no actor id, no secret to store. <see cref="ExpiresAt"/> is null means the plane did not say,
/// not that it never expires.
/// </summary>
public sealed record IssuedSession(string Token, DateTimeOffset? ExpiresAt);
