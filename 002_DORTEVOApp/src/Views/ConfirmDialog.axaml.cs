/*
 * Avalonia user control whose constructor only loads its paired markup through the generated
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace DORTEVO.App.Views;

public partial class ConfirmDialog : UserControl
{
    public ConfirmDialog() => InitializeComponent();
}
