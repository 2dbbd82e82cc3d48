using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace DORTEVO.App.Services;

public sealed class UpdatePrompt
{
    private readonly IUpdateService _updates;
    private readonly IAppShutdown _shutdown;
    private readonly ILogger<UpdatePrompt> _log;
    private bool _showing;

    public UpdatePrompt(IUpdateService updates, IAppShutdown shutdown, ILogger<UpdatePrompt> log)
    {
        _updates = updates;
        _shutdown = shutdown;
        _log = log;
        // The event may arrive on any thread, so the dialog is always started on the UI thread.
        _updates.UpdateAvailable += (_, info) => Dispatcher.UIThread.Post(() => _ = TryShowAsync(info));
    }

    public Window? Owner { get; set; }

    private async Task TryShowAsync(UpdateInfo info)
    {
        // Only one prompt shows at a time. Offers that arrive while one is open, before Owner
        // is set, or while the window is hidden, are dropped.
        if (_showing || Owner is not { IsVisible: true }) return;
        _showing = true;
        try { await ShowAsync(info); }
        finally { _showing = false; }
    }

    private async Task ShowAsync(UpdateInfo info)
    {
        // Later, or closing the dialog, does nothing here, so the same version can be offered
        // again.
        switch (await UpdateDialog.AskAsync(Owner!, info.Version))
        {
            case UpdateChoice.Install:
                if (await _updates.DownloadAndInstallAsync(info)) await PromptRestartAsync();
                else await ShowFailedAsync();
                break;
            case UpdateChoice.SkipVersion:
                UpdateService.Dismiss(info.Version);
                break;
        }
    }

    private async Task PromptRestartAsync()
    {
        if (!await SimpleDialog.AskYesNoAsync(Owner, "Restart required",
                "DORTEVO was updated. Restart now to use the new version?",
                "Restart now", "Later"))
            return;

        try
        {
            // A new copy of this program is started before quitting, after the lock is given up,
            // or it would only raise this copy and exit. If the spawn fails, the app still quits.
            SingleInstance.Release();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath ?? "dortevo",
                UseShellExecute = false,
            });
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "update: restart spawn failed");
        }

        _shutdown.Quit();
    }

    private Task ShowFailedAsync() =>
        SimpleDialog.OkAsync(Owner, "Update failed",
            "DORTEVO could not install the update. The previous version is still running. Check the logs for details.");
}
