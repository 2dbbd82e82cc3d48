/*
 * Preferences dialog view whose close handler asks its hosting MainWindow to close the dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DORTEVO.App.Views;

public partial class PreferencesDialog : UserControl
{
    public PreferencesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If the top level is missing or is not a MainWindow, the cast gives null and nothing happens.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.CloseDialog();
}
