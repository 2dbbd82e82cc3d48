using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DORTEVO.Core.ViewModels;
using DORTEVO.Core.Services;

namespace DORTEVO.App.Views;

/// <summary>
/// Main shell window — sidebar + content pane + modal layer. Shortcuts: Ctrl+F locations,
/// Ctrl+, settings, Ctrl+Q quit. Modals trap focus and close on Escape.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Below this width the window stacks: sidebar OR content, never both.</summary>
    public const double NarrowWidth = 720;

    private readonly ShellViewModel? _shell;
    private readonly SettingsService? _settings;
    private readonly Action _quit;
    private bool _closing;
    private bool _aboutOpen;
    private Control? _focusedDialog;

    public MainWindow() : this(null, null, () => { }) { }

    public MainWindow(ShellViewModel? shell, SettingsService? settings, Action quit)
    {
        _shell = shell;
        _settings = settings;
        _quit = quit;
        InitializeComponent();
        DataContext = shell;
        if (shell is null) return;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ShellViewModel.IsSignInOpen) or nameof(ShellViewModel.IsPlusOpen)
                or nameof(ShellViewModel.Confirmation) or nameof(ShellViewModel.Page)
                or nameof(ShellViewModel.ShowWelcome))
            {
                UpdateDialogs();
                UpdateSplit();
            }
        };
        Activated += (_, _) => shell.Connection.RefreshIpAsync();
        SizeChanged += (_, _) => UpdateSplit();
        UpdateDialogs();
    }

    /// <summary>
    /// Only one modal shows at a time, by precedence: confirmation, then sign-in, then the upgrade
    /// offer, then the Account or Preferences page, then About. A flag that loses stays set and its
    /// dialog appears once the ones above it close.
    /// </summary>
    private void UpdateDialogs()
    {
        var confirmOpen = _shell!.Confirmation is not null;
        var signInOpen = !confirmOpen && _shell.IsSignInOpen;
        var plusOpen = !confirmOpen && !signInOpen && _shell.IsPlusOpen;
        var shellOpen = !confirmOpen && !signInOpen && !plusOpen;
        var accountOpen = shellOpen && _shell.Page == Page.Account;
        var preferencesOpen = shellOpen && _shell.Page == Page.Settings;
        var aboutOpen = shellOpen && !accountOpen && !preferencesOpen && _aboutOpen;

        ConfirmDialog.IsVisible = confirmOpen;
        SignInDialog.IsVisible = signInOpen;
        PlusDialog.IsVisible = plusOpen;
        AccountDialog.IsVisible = accountOpen;
        PreferencesDialog.IsVisible = preferencesOpen;
        AboutDialog.IsVisible = aboutOpen;
        var anyOpen = confirmOpen || signInOpen || plusOpen || accountOpen || preferencesOpen || aboutOpen;
        DialogLayer.IsVisible = anyOpen;
        // The panes under the dim layer or the welcome view are disabled so they can't take input.
        Split.IsEnabled = !anyOpen && !_shell.ShowWelcome;

        Control? dialog =
            confirmOpen ? ConfirmDialog :
            signInOpen ? SignInDialog :
            plusOpen ? PlusDialog :
            accountOpen ? AccountDialog :
            preferencesOpen ? PreferencesDialog :
            aboutOpen ? AboutDialog : null;
        // Focus moves only when the top dialog changes. Unrelated property changes also re-run
        // this method, and they must not pull focus back to the first control.
        if (dialog is not null && dialog != _focusedDialog) FocusFirst(dialog);
        _focusedDialog = dialog;
    }

    /// <summary>
    /// Moves focus to the dialog's first focusable control. Deferred to Loaded priority so it lands
    /// after the control becomes visible — immediate focus on an invisible control is refused.
    /// </summary>
    private static void FocusFirst(Control dialog) => Dispatcher.UIThread.Post(() =>
        dialog.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(c => c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled)?.Focus(NavigationMethod.Tab),
        DispatcherPriority.Loaded);

    /// <summary>
    /// Window stacks below NarrowWidth: the pane scaffold (sidebar / content / both) follows the window width.
    /// </summary>
    private void UpdateSplit()
    {
        // Before the first layout the width is 0, so that case counts as wide.
        var narrow = Bounds.Width > 0 && Bounds.Width < NarrowWidth;
        var onSidebar = _shell!.Page == Page.Locations;
        Split.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(340);
        Split.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        SidebarPane.IsVisible = !narrow || onSidebar;
        ContentPane.IsVisible = !narrow || !onSidebar;
        // On a narrow window with a page other than Locations, the columns swap. At a width of
        // 600 on Account, column 0 becomes 0 and column 1 fills the window.
        if (narrow && !onSidebar)
        {
            Split.ColumnDefinitions[0].Width = new GridLength(0);
            Split.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Opens the About sheet. The sheet isn't a ShellViewModel modal, so it lives
    /// in the window's own <c>_aboutOpen</c> state.
    /// </summary>
    public void ShowAbout()
    {
        _aboutOpen = true;
        UpdateDialogs();
    }

    /// <summary>
    /// Closes the About sheet when it is the visible modal; otherwise the shell returns home.
    /// </summary>
    public void CloseDialog()
    {
        // A Page dialog outranks About, so while one is shown, closing returns home. If About is
        // still flagged, it then appears.
        if (_aboutOpen && _shell!.Page is not (Page.Account or Page.Settings)) _aboutOpen = false;
        else _shell!.ShowHome();
        UpdateDialogs();
    }

    private void OnDimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Confirmation, sign-in and the upgrade offer ignore clicks on the dim layer. They close
        // only through their own commands or Escape.
        if (_shell!.Confirmation is not null || _shell.IsSignInOpen || _shell.IsPlusOpen) return;
        CloseDialog();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DialogLayer.IsVisible)
        {
            // Escape cancels the topmost dialog, using the same precedence as UpdateDialogs.
            if (_shell!.Confirmation is not null) _shell.ConfirmCancelCommand.Execute(null);
            else if (_shell.IsSignInOpen) _shell.SignIn.CancelCommand.Execute(null);
            else if (_shell.IsPlusOpen) _shell.Plus.NotNowCommand.Execute(null);
            else CloseDialog();
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Q)
        {
            _quit();
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F && !DialogLayer.IsVisible)
        {
            _shell!.ShowLocations(false);
            SidebarView.OpenSearch();
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.OemComma)
        {
            _shell!.ShowSettings();
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_closing)
        {
            // A normal close is cancelled unless CloseForReal set _closing. The window then hides
            // to the tray or quits.
            e.Cancel = true;
            if (_settings!.Data.KeepInTray) Hide();
            else _quit();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    public void Quit() => _quit();

    public void CloseForReal()
    {
        _closing = true;
        Close();
    }
}
