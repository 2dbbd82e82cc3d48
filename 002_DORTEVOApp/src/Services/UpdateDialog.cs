/*
 * Shows a modal update offer over the owner window and returns the user's choice. Each button
 * posts Finish to the UI thread, which sets the result and closes the dialog. Closing the dialog
 * any other way resolves to Later. TrySetResult keeps only the first value, so the Closed handler
 * does not overwrite a button's choice.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DORTEVO.App.Services;

internal static class UpdateDialog
{
    public static async Task<UpdateChoice> AskAsync(Window owner, string version)
    {
        var tcs = new TaskCompletionSource<UpdateChoice>();

        var dialog = new Window
        {
            Title = "Update available",
            Width = 460,
            Height = 200,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // IsDefault lets Enter choose Install.
        var install = new Button { Content = "Install", IsDefault = true, MinWidth = 90 };
        var later = new Button { Content = "Later", MinWidth = 90 };
        var skip = new Button { Content = "Skip this version", MinWidth = 130 };

        install.Click += (_, _) => Finish(UpdateChoice.Install);
        later.Click += (_, _) => Finish(UpdateChoice.Later);
        skip.Click += (_, _) => Finish(UpdateChoice.SkipVersion);
        dialog.Closed += (_, _) => tcs.TrySetResult(UpdateChoice.Later);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        // Added in this order, the buttons read left to right as Skip, Later, Install,
        // right-aligned.
        buttons.Children.Add(skip);
        buttons.Children.Add(later);
        buttons.Children.Add(install);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = $"DORTEVO {version} is available. Would you like to install it now?",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                },
                buttons,
            },
        };

        // ShowDialog completes once the window closes; by then the task already holds a result, so
        // the next await returns at once.
        await dialog.ShowDialog(owner);
        return await tcs.Task;

        void Finish(UpdateChoice choice)
        {
            Dispatcher.UIThread.Post(() =>
            {
                tcs.TrySetResult(choice);
                dialog.Close();
            });
        }
    }
}
