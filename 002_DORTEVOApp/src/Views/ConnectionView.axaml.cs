using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DORTEVO.App.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView() => InitializeComponent(true);

    /// <summary>
    /// Does nothing unless this view sits inside a MainWindow's visual tree.
    /// </summary>
    private void OnAbout(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.ShowAbout();

    private void OnQuit(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.Quit();
}
