/*
 * Builds the about dialog, pointing the license note into the snap install tree when a snap
 * directory is known, and closes through the hosting main window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DORTEVO.App.Platform;

namespace DORTEVO.App.Views;

public partial class AboutDialog : UserControl
{
    public AboutDialog()
    {
        InitializeComponent();
        var snapCurrentDirectory = AppPaths.SnapCurrentDirectory;
        if (snapCurrentDirectory is not null)
            LicensesNote.Text = $"Built on Sentinel. Map: amCharts. Third-party licenses are in {snapCurrentDirectory}/usr/share/doc/dortevo.";
    }

    /// <summary>
    /// The close only works when this control sits in a MainWindow; in any other top level, the
    /// cast gives null and the click does nothing.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.CloseDialog();
}
