/*
 * Avalonia control whose close handler asks its hosting MainWindow to close the dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DORTEVO.App.Views;

public partial class AccountDialog : UserControl
{
    public AccountDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the top level isn't a MainWindow, because the cast then yields null.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
    {
        (TopLevel.GetTopLevel(this) as MainWindow)?.CloseDialog();
    }
}
