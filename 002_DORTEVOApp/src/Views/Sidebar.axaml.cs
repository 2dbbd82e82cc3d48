using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DORTEVO.Core.ViewModels;

namespace DORTEVO.App.Views;

public partial class Sidebar : UserControl
{
    private LocationsViewModel? _watched;

    public Sidebar() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, or it keeps calling this handler after the
        // context changes.
        if (_watched is not null)
            _watched.PropertyChanged -= OnLocationsChanged;
        _watched = (DataContext as ShellViewModel)?.Locations;
        if (_watched is not null)
            _watched.PropertyChanged += OnLocationsChanged;
    }

    private void OnLocationsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LocationsViewModel.Level) || SearchToggle.IsChecked != true)
            return;
        // Only a level change away from Country closes search; returning to Country keeps it open.
        if (_watched?.Level == LocationLevel.Country)
            return;
        SearchToggle.IsChecked = false;
        // Posted at Loaded priority so focus runs after the layout pass for the new level.
        Dispatcher.UIThread.Post(() => BackButton.Focus(), DispatcherPriority.Loaded);
    }

    public void OpenSearch()
    {
        // Steps back before checking the toggle, because a level change while search is open would
        // close it again.
        if (DataContext is ShellViewModel vm && vm.Locations is not null && vm.Locations.Level != LocationLevel.Country)
            vm.Locations.BackCommand.Execute(null);
        SearchToggle.IsChecked = true;
        Dispatcher.UIThread.Post(() => SearchBox.Focus(), DispatcherPriority.Loaded);
    }

    private void OnSearchToggled(object? sender, RoutedEventArgs e)
    {
        if (SearchToggle.IsChecked == true)
            Dispatcher.UIThread.Post(() => SearchBox.Focus(), DispatcherPriority.Loaded);
        else if (DataContext is ShellViewModel vm)
            vm.SearchText = "";
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape ||
            (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt))
        {
            if (DataContext is ShellViewModel vm)
            {
                // Escape closes an open search before stepping back; Alt+Left always steps back.
                if (e.Key == Key.Escape && SearchToggle.IsChecked == true)
                {
                    SearchToggle.IsChecked = false;
                    SearchToggle.Focus();
                    e.Handled = true;
                    return;
                }
                if (vm.Locations.Level != LocationLevel.Country)
                {
                    vm.Locations.BackCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }
        }
        base.OnKeyDown(e);
    }
}
