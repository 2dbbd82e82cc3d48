using Avalonia.Controls;
using Avalonia.Interactivity;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        // Loads Sidebar.xaml; without it no location rows or flags appear.
        InitializeComponent();
    }
}
