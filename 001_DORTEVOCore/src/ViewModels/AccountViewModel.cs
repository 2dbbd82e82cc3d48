/*
 * Presents the signed-in account, its devices and the plan state as bindable text, and sends
 * account actions through the shell. The constructor subscribes to both services, so any property
 * change on either raises a change for every property here and all derived strings refresh
 * together. Actions that remove something are not run directly: each builds a confirmation request
 * whose callback does the work only if the user accepts. Signing out and deleting the account
 * refresh the plan afterward, so the plan state follows the account.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Auth;
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;
using DORTEVO.Core.Platform;

namespace DORTEVO.Core.ViewModels;

public sealed partial class AccountViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly AccountService _account;
    private readonly PlusService _plus;
    private readonly IPlatform _platform;

    public AccountViewModel(ShellViewModel shell, AccountService account, PlusService plus, IPlatform platform)
    {
        _shell = shell;
        _account = account;
        _plus = plus;
        _platform = platform;
        _account.PropertyChanged += Changed;
        _plus.PropertyChanged += Changed;
        // The device list reports additions and removals through its own collection event, so the
        // header count is raised separately here.
        _account.Devices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DevicesHeader));
    }

    public bool IsSignedIn => _account.IsSignedIn;
    public string Email => _account.User?.Email ?? _account.User?.DisplayName ?? "";
    public string Initial
    {
        get
        {
            string name = _account.User?.DisplayName ?? "";
            // Takes the first character of the display name and upper-cases it, so "ada" gives
            // "A"; with no user or an empty name it falls back to "N".
            return (name.Length > 0 ? name[..1] : "N").ToUpperInvariant();
        }
    }
    public string Detail => _account.User is { } u ? $"MELSABEX ID · Support code {u.SupportCode}" : "";
    public bool IsPlus => _plus.IsPlus;
    public ObservableCollection<AppDevice> Devices => _account.Devices;
    public string DevicesHeader => $"Devices · {Devices.Count}";

    public string PlanTitle => IsPlus ? "DORTEVO Plus" : "Free plan";
    public string PlanDetail
    {
        get
        {
            var sub = _plus.Subscription;
            if (!sub.IsPlus) return "A few free countries · one hop";
            // Only the first store subscription is read: none means Plus comes through the
            // account, an expiry date gives "Renews" or "Ends" by AutoRenew, and otherwise the
            // text is "Active".
            var store = sub.StoreSubscriptions.FirstOrDefault();
            if (store is null) return "Through your MELSABEX ID";
            if (store is { ExpiresAt: { } end })
                return (store.AutoRenew ? "Renews " : "Ends ") + end.LocalDateTime.ToString("MMMM d, yyyy");
            return "Active";
        }
    }
    /// <summary>
    /// Uses the same test as Manage, so the label matches the page that actually opens.
    /// </summary>
    public string ManageText => _plus.Subscription.StoreSubscriptions.FirstOrDefault() is
    { ManagementUrl.Length: > 0 } ? "Manage subscription" : "Manage on id.vendor.example";

    [RelayCommand]
    private void SignIn() => _shell.ShowSignIn();

    [RelayCommand]
    private void GetPlus() => _shell.ShowPlus();

    [RelayCommand]
    private void Manage()
    {
        var store = _plus.Subscription.StoreSubscriptions.FirstOrDefault();
        // Opens the billing page when there is no store subscription or its management URL is
        // empty.
        _platform.OpenUrl(store is { ManagementUrl.Length: > 0 } ? store.ManagementUrl
            : MelsabexWeb.Billing);
    }

    [RelayCommand]
    private void SignOut() => _shell.Confirm(new ConfirmRequest(
        "Sign out of DORTEVO?",
        "This device switches to the Free plan. If you’re connected to a Plus "
            + "location, DORTEVO disconnects.", "Sign out", false,
        async () => { await _account.SignOutAsync(); await _plus.RefreshAsync(); }));

    [RelayCommand]
    private void SignOutDevice(AppDevice device) => _shell.Confirm(new ConfirmRequest(
        $"Sign out {device.Name}?",
        "That device switches to the Free plan until it signs in again.",
        "Sign out", false, () => _account.SignOutDeviceAsync(device)));

    /// <summary>
    /// IsPlus is read when the dialog is built, so Plus users get the warning about cancelling
    /// their subscription first.
    /// </summary>
    [RelayCommand]
    private void DeleteAccount() => _shell.Confirm(new ConfirmRequest(
        "Delete your MELSABEX ID?",
        IsPlus
            ? "A DORTEVO Plus subscription doesn’t cancel by itself: cancel it where you "
                + "bought it first. Your account and devices are removed within 30 days."
            : "Your account and devices are removed within 30 days. Signing in again "
                + "before then keeps the account.",
        "Delete account", true,
        async () => { await _account.DeleteAccountAsync(); await _plus.RefreshAsync(); }));

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e) =>
        OnPropertyChanged(string.Empty);
}
