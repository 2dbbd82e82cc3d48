using DORTEVO.Core.Models;

namespace DORTEVO.Core.Storage;

/// <summary>The kept session token and the account it belongs to.</summary>
public sealed record AccountState(string Session, User User);
