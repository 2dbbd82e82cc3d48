using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using DORTEVO.App.Services;

namespace DORTEVO.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // If another process already owns the single instance, this second
        // launch just exits.
        var url = args.FirstOrDefault(a => a.StartsWith("dortevo://", StringComparison.OrdinalIgnoreCase));
        if (!SingleInstance.TryAcquire(url)) return 0;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogSink.Instance.Append("CRT App", $"fatal: {e.ExceptionObject}");

        try
        {
            // With OnExplicitShutdown, closing the last window does not end the process; the app
            // exits only when shutdown is requested.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            LogSink.Instance.Append("CRT App", $"fatal: {ex}");
            Console.Error.WriteLine($"DORTEVO couldn't start: {ex.Message}\nDetails are in {LogSink.FilePath}");
            // A nonzero exit code reports the failed start to whatever launched the process.
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
