using System.Collections.ObjectModel;
using System.Web;

using CommunityToolkit.Mvvm.ComponentModel;

using DORTEVO.Core.Api;
using DORTEVO.Core.Auth;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Storage;

using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.Services;

/// <summary>
/// Who is signed in, and the session behind it. The one home for the account on this device.
/// </summary>
/// <remarks>
/// Signing in is a handoff, not a request: <see cref="BeginSignIn"/> opens the system browser
/// at the web sign-in, the person proves who they are there, and the result comes back to the
/// app's own address.
/// </remarks>
public sealed partial class AccountService(AccountApi account, AppApi app, DeviceService devices,
    JsonFile<AccountState> file, IPlatform platform, ILogger<AccountService> log) : ObservableObject
{
    /// <summary>
    /// Holds the sign-in under way, or null when none is waiting. Its State must match the returned
    /// link, and its Verifier goes with the code.
    /// </summary>
    PkceRequest? _pending;
    string? _session;

    /// <summary>Tells the navigation (and the rest of the app) that the account changed.</summary>
    public event EventHandler? SignedInChanged;

    /// <summary>Restores the kept session on launch. No network: this stays fast and offline.</summary>
    public async Task LoadAsync()
    {
        var saved = await file.LoadAsync();
        if (saved is not null) { _session = saved.Session; User = saved.User; }
    }

    /// <summary>
    /// Pulls the account again, so a change made elsewhere shows up here without a restart.
    /// Does nothing while this device has no reference yet.
    /// </summary>
    public async Task RefreshAsync()
    {
        var reference = devices.Current;
        if (reference is null) return;

        // Comparing before and after raises SignedInChanged only when this refresh changed it, for
        // example when a not-found clears the account.
        var wasSignedIn = IsSignedIn;
        try
        {
            User = await app.UserAsync(reference.Id);
            // With no session there is no pair to keep, so the file is left as it is.
            if (_session is not null) await file.SaveAsync(new AccountState(_session, User));
            await RefreshDevicesAsync();
        }
        catch (ApiException e) when (e.IsNotFound)
        {
            // This device no longer signs in - it was signed out or removed elsewhere. Make
            // the app agree with the server instead of holding on to a session that cannot work.
            log.LogInformation("account: the device is not signed in");
            Clear();
        }
        catch (Exception e) { log.LogWarning(e, "account: refresh failed"); }

        if (wasSignedIn != IsSignedIn) SignedInChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The devices on the account, the current one first and then the most recently seen.
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        if (devices.Current is null) return;
        try
        {
            var list = await app.DevicesAsync();
            // The list is cleared only after the request succeeds, so a failure leaves the last
            // loaded list showing.
            Devices.Clear();
            // Descending on a bool puts true first, so the current device leads and the others
            // follow, newest LastSeenAt first.
            foreach (var d in list.OrderByDescending(d => d.IsCurrent)
                                  .ThenByDescending(d => d.LastSeenAt))
                Devices.Add(d);
        }
        catch (Exception e) { log.LogWarning(e, "account: devices failed"); }
    }

    /// <summary>The devices on the person's account, as they were last loaded.</summary>
    public ObservableCollection<AppDevice> Devices { get; } = [];

    /// <summary>Starts sign-in, optionally straight at the named one of the web's login options.</summary>
    public void BeginSignIn(string? method = null)
    {
        // A fresh request replaces any pending one, so a link from an earlier attempt no longer
        // matches the state.
        _pending = PkceRequest.Create();
        SignInError = null;
        IsSigningIn = true;
        platform.OpenUrl(MelsabexWeb.Authorize(_pending, method));
    }

    /// <summary>
    /// Opens the browser again for the sign-in still pending, without starting over.
    /// </summary>
    public void ReopenSignIn()
    {
        if (_pending is not null) platform.OpenUrl(MelsabexWeb.Authorize(_pending));
    }

    /// <summary>Gives up on a sign-in still waiting on the browser.</summary>
    public void CancelSignIn()
    {
        _pending = null;
        IsSigningIn = false;
    }

    /// <summary>
    /// Finishes a sign-in from the address the browser handed back. The state has to be the
    /// one this request started with, or the link is not ours.
    /// </summary>
    public async Task<bool> CompleteSignInAsync(Uri link)
    {
        var query = HttpUtility.ParseQueryString(link.Query);
        var code = query["code"];
        // Copied to a local because the awaits below may let BeginSignIn or CancelSignIn replace
        // the field.
        var pending = _pending;
        if (pending is null || string.IsNullOrEmpty(code) || query["state"] != pending.State)
        {
            log.LogWarning("account: ignored a sign-in link that this app didn't start");
            return false;
        }

        var device = devices.Current;
        // This returns before _pending is cleared, so the same pending request can still be
        // finished later.
        if (device is null) return false;

        // Cleared before the exchange so one link cannot complete twice; after a failure, sign-in
        // starts over.
        _pending = null;
        try
        {
            var issued = await account.TokenAsync(code, pending.Verifier,
                redirectUri: MelsabexWeb.RedirectUri, deviceName: platform.DeviceName);
            var user = await app.SignInAsync(device.Id, issued.Token);

            // The session and file are set before User, so handlers of User's change find the
            // session already kept.
            _session = issued.Token;
            await file.SaveAsync(new AccountState(issued.Token, user));
            User = user;
            IsSigningIn = false;
            log.LogInformation("account: signed in");
            SignedInChanged?.Invoke(this, EventArgs.Empty);
            // Not awaited: success is reported without waiting on the device list, which logs its
            // own failures.
            _ = RefreshDevicesAsync();
            return true;
        }
        catch (Exception e)
        {
            log.LogError(e, "account: sign-in failed");
            SignInError = "Signing in didn't work. Try again.";
            IsSigningIn = false;
            return false;
        }
    }

    /// <summary>
    /// Signs this device out on the server, ends the session and forgets it here.
    /// </summary>
    public async Task SignOutAsync()
    {
        var device = devices.Current;
        if (device is not null)
        {
            try { await app.SignOutAsync(device.Id); }
            catch (Exception e) { log.LogInformation("account: sign-out on the server: {Error}", e.Message); }
        }
        // This must run before Clear, which nulls the _session it needs.
        await EndSessionAsync();
        Clear();
        SignedInChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Signs another of the person's devices out of the account and drops it from the list.
    /// </summary>
    public async Task SignOutDeviceAsync(AppDevice other)
    {
        await app.SignOutAsync(other.Id);
        Devices.Remove(other);
    }

    /// <summary>
    /// Deletes the account and ends the session; <see cref="DeviceService"/> is not touched.
    /// </summary>
    public async Task DeleteAccountAsync()
    {
        var device = devices.Current;
        if (device is null) return;
        // Nothing is caught here, so if deletion fails the exception reaches the caller and the
        // session is kept.
        await app.DeleteAccountAsync(device.Id);
        await EndSessionAsync();
        Clear();
        SignedInChanged?.Invoke(this, EventArgs.Empty);
    }

    async Task EndSessionAsync()
    {
        if (_session is null) return;
        try { await account.LogoutAsync(_session); }
        catch (Exception e) { log.LogInformation("account: logout: {Error}", e.Message); }
    }

    void Clear()
    {
        _session = null;
        User = null;
        Devices.Clear();
        // Removing the file too means the next LoadAsync finds no session to restore.
        file.Delete();
    }

    /// <summary>What the person on it may use, or <c>null</c> when this device is a guest's.</summary>
    [NotifyPropertyChangedFor(nameof(IsSignedIn))]
    [ObservableProperty]
    public partial User? User { get; set; }

    /// <summary>Whether someone is signed in on this device.</summary>
    public bool IsSignedIn => User is not null;

    /// <summary>Whether a sign-in is under way in the browser.</summary>
    [ObservableProperty]
    public partial bool IsSigningIn { get; set; }

    /// <summary>Why the last sign-in failed, if it did.</summary>
    [ObservableProperty]
    public partial string? SignInError { get; set; }
}
