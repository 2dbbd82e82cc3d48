/*
 * Backs the connection screen: its About and Quit handlers pass the click on to the hosting
 * MainWindow, and a converter turns a boolean into the connect button's caption.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;

namespace DORTEVO.App.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView() => InitializeComponent(true);

    /// <summary>
    /// If the view is not hosted in a MainWindow, the cast yields null and the click does nothing;
    /// the same holds for Quit.
    /// </summary>
    private void OnAbout(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.ShowAbout();

    private void OnQuit(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.Quit();
}

public sealed class ConnectTextConverter : FuncValueConverter<bool, string>
{
    /// <summary>
    /// Bound to IsFailed, so after a failure the button offers a reconnect.
    /// </summary>
    public ConnectTextConverter()
        : base(hasError => hasError ? "Connect / Reconnect" : "Connect")
    {
    }
}
