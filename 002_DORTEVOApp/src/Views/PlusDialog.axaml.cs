/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DORTEVO.App.Views;

public partial class PlusDialog : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any child controls are accessed.
    /// </summary>
    public PlusDialog() { InitializeComponent(); }
}
