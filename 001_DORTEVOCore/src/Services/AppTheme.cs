namespace DORTEVO.Core.Services;

/// <summary>The app's colour theme.</summary>
public enum AppTheme { System, Light, Dark }
