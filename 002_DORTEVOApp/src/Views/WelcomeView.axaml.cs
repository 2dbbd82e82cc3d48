/*
 * Welcome screen that hides its password notice once VpnHelper reports the service installed.
 */
using Avalonia.Controls;

namespace DORTEVO.App.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        // Needs InitializeComponent to run first, because that call creates PasswordNotice.
        PasswordNotice.IsVisible = !DORTEVO.App.Platform.VpnHelper.ServiceInstalled;
    }
}
