namespace DORTEVO.Core.Services;

/// <summary>What happens when a reconnect is due.</summary>
public enum ReconnectPolicy
{
    /// <summary>Ask each time.</summary>
    AskFirst,

    /// <summary>Reconnect immediately, no prompt.</summary>
    Always,

    /// <summary>Don't intervene now.</summary>
    Later,
}
