/*
 * Code-behind for an Avalonia user control defined in markup.
 */
using Avalonia.Controls;

namespace DORTEVO.App.Views;

public partial class SignInDialog : UserControl
{
    public SignInDialog()
    {
        // Builds the control tree from the paired XAML.
        InitializeComponent();
    }
}
