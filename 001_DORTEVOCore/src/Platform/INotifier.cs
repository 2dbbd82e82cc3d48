namespace DORTEVO.Core.Platform;

/// <summary>Native local notifications.</summary>
public interface INotifier
{
    /// <summary>Posts a local notification with a title and a message.</summary>
    void Notify(string title, string message);
}
