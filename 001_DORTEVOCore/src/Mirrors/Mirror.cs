namespace DORTEVO.Core.Mirrors;

/// <summary>
/// One entry of the backend's <c>mirror[]</c> list. Type is one of <see cref="MirrorTypes"/>;
/// Endpoint is a host or base URL for REGULAR and the IP to dial for SNI_SPOOF, whose requests
/// name one of AvailableSniOptions as their host.
/// </summary>
public sealed record Mirror(string Type, string Endpoint, IReadOnlyList<string>? AvailableSniOptions);

/// <summary>The mirror list as the bootstrap address serves it and as it is saved on disk.</summary>
public sealed record MirrorList(List<Mirror> Mirrors);
