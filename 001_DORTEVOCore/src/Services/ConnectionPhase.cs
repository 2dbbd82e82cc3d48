namespace DORTEVO.Core.Services;

/// <summary>Where the connection stands.</summary>
public enum ConnectionPhase { Disconnected, Connecting, Connected, Reconnecting, Failed, Offline }
