namespace DORTEVO.App.Services;

/// <summary>Ends the app from code that doesn't hold the desktop lifetime.</summary>
public interface IAppShutdown
{
    void Quit();
}
