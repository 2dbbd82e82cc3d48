namespace DORTEVO.Core.Mirrors;

/// <summary>What the backend tags each <c>mirror[]</c> entry with — a regular connection or the
/// fake-SNI tunnel.</summary>
public static class MirrorTypes
{
    /// <summary>A regular connection to this mirror.</summary>
    public const string Regular = "REGULAR";
    /// <summary>The fake-SNI (SniSpoof) tunnel.</summary>
    public const string SniSpoof = "SNI_SPOOF";
}
