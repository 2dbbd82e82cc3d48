using System.Diagnostics;

namespace DORTEVO.App.Platform;

/// <summary>Makes the program the current user's handler for <c>dortevo://</c> links. Inside a
/// snap the snap's own desktop file already declares it.</summary>
public static class UrlSchemeRegistrar
{
    private const string DesktopFileName = "dortevo-url-handler.desktop";

    public static void RegisterCurrentUser(Action<string> log)
    {
        if (AppPaths.InSnap) return;
        try
        {
            var dir = Path.Combine(LinuxPlatform.DataHome, "applications");
            Directory.CreateDirectory(dir);
            // Quoted only when the path needs it: xdg-open without a desktop session takes the
            // first word of Exec literally, quotes and all.
            var exec = Environment.ProcessPath!.Contains(' ') ? $"\"{Environment.ProcessPath}\"" : Environment.ProcessPath;
            File.WriteAllText(Path.Combine(dir, DesktopFileName),
                "[Desktop Entry]\nType=Application\nName=DORTEVO\nNoDisplay=true\n" +
                $"Exec={exec} %u\nMimeType=x-scheme-handler/dortevo;\n");

            var psi = new ProcessStartInfo("xdg-mime") { UseShellExecute = false };
            foreach (var arg in new[] { "default", DesktopFileName, "x-scheme-handler/dortevo" }) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi)!;
            process.WaitForExit(5000);
            log($"url scheme: dortevo:// registered ({DesktopFileName}, xdg-mime exit {process.ExitCode})");
        }
        catch (Exception e)
        {
            log("url scheme: registering dortevo:// failed: " + e.Message);
        }
    }
}
