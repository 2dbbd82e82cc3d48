/*
 * Coordinates the app shell. It builds one child view model per page and dialog, tracks the
 * current page and the open overlays, and runs startup. InitializeAsync loads settings and the
 * account, then StartAsync starts the device service, restores the connection, and refreshes the
 * account and Plus. After that it either takes over a handed-over tunnel or connects on launch. A
 * pending resume stays in _resume until it is used, or until the connection reports any phase
 * other than Disconnected. HandleLinkAsync routes incoming sign-in and Plus checkout links, and
 * one shared search box feeds the location picker.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;
using Microsoft.Extensions.Logging;

namespace DORTEVO.Core.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly ConnectionService _connection;
    private readonly LocationService _locations;
    private readonly AccountService _account;
    private readonly PlusService _plus;
    private readonly SettingsService _settings;
    private readonly DeviceService _devices;
    private readonly ILogger<ShellViewModel> _log;

    /// <summary>
    /// Callback stored by ShowSignIn. It runs once, after an auth link completes sign-in, and only
    /// if the user is not Plus afterwards. CloseSignIn clears it.
    /// </summary>
    private Action? _afterSignIn;

    public ShellViewModel(ConnectionService connection, LocationService locations,
        AccountService account, PlusService plus, SettingsService settings, DeviceService devices,
        IPlatform platform, ILoggerFactory loggers)
    {
        _connection = connection;
        _locations = locations;
        _account = account;
        _plus = plus;
        _settings = settings;
        _devices = devices;
        _platform = platform;
        _log = loggers.CreateLogger<ShellViewModel>();
        // Any phase other than Disconnected means the connection is already being handled, so a
        // pending resume is dropped and cannot later override it.
        connection.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectionService.Phase) && connection.Phase != ConnectionPhase.Disconnected)
            {
                _resume = null;
            }
        };

        Home = new HomeViewModel(this, connection, settings, plus, platform);
        Locations = new LocationsViewModel(this, locations, settings, plus, connection,
            loggers.CreateLogger<LocationsViewModel>());
        // Copies the picker's search text into the shared box. OnSearchTextChanged writes it back,
        // but the generated setters only raise on a real change, so the round trip stops after one
        // pass.
        Locations.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LocationsViewModel.SearchText))
            {
                SearchText = Locations.SearchText;
            }
        };
        Account = new AccountViewModel(this, account, plus, platform);
        Settings = new SettingsViewModel(this, settings, connection, platform);
        Plus = new PlusViewModel(this, plus, account);
        SignIn = new SignInViewModel(this, account);

        // IsPlus passes straight through to the service, so any Plus change re-raises it.
        _plus.PropertyChanged += (_, _) => OnPropertyChanged(nameof(IsPlus));
        // Started without awaiting; the handler itself does not observe the task's outcome.
        _account.SignedInChanged += (_, _) => _ = OnSignedInChangedAsync();
    }

    public HomeViewModel Home { get; }
    public LocationsViewModel Locations { get; }
    public AccountViewModel Account { get; }
    public SettingsViewModel Settings { get; }
    public PlusViewModel Plus { get; }
    public SignInViewModel SignIn { get; }

    public ConnectionService Connection => _connection;
    public SettingsService SettingsStore => _settings;
    public bool IsPlus => _plus.IsPlus;

    /// <summary>The services are disposed when the program quits, and Home's tick with them.</summary>
    public void Dispose() => Home.Dispose();

    [ObservableProperty]
    private Page _page;

    [ObservableProperty]
    private bool _showWelcome;

    [ObservableProperty]
    private bool _isStarting = true;

    [ObservableProperty]
    private string? _startError;

    [ObservableProperty]
    private bool _isSignInOpen;

    [ObservableProperty]
    private bool _isPlusOpen;

    [ObservableProperty]
    private ConfirmRequest? _confirmation;

    /// <summary>
    /// Back's CanExecute depends on Page, so the command must be re-queried whenever the page
    /// changes.
    /// </summary>
    partial void OnPageChanged(Page value) => BackCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // Inside the picker, Back steps up one level at a time until it reaches countries. Only
        // then does it leave for Home.
        if (Page == Page.Locations && Locations.Level != LocationLevel.Countries)
        {
            Locations.BackCommand.Execute(null);
        }
        else
        {
            ShowHome();
        }
    }

    private bool CanGoBack() => Page != Page.Home;

    [ObservableProperty]
    private string _searchText = "";
    partial void OnSearchTextChanged(string value)
    {
        // The shared search box filters the location picker and opens it
        // when the user starts typing somewhere else.
        Locations.SearchText = value;
        if (!string.IsNullOrWhiteSpace(value) && Page != Page.Locations)
        {
            ShowLocations();
        }
    }

    /// <summary>
    /// Caller's switch for auto-connect. StartAsync also requires the ConnectOnLaunch setting.
    /// </summary>
    private bool _connectOnLaunch = true;
    private readonly IPlatform _platform;
    /// <summary>
    /// Entry and optional exit of a tunnel to take over. Null means nothing is pending.
    /// </summary>
    private (RecentLocation Entry, RecentLocation? Exit)? _resume;
    /// <summary>
    /// Counts delayed retries across failed starts and is never reset. It caps the retries at
    /// three.
    /// </summary>
    private int _resumeStarts;
    public async Task InitializeAsync(bool connectOnLaunch = true, RecentLocation? resume = null, RecentLocation? resumeExit = null)
    {
        _connectOnLaunch = connectOnLaunch;
        // The exit is only kept when an entry is given.
        _resume = resume is null ? null : (resume, resumeExit);
        await _settings.LoadAsync();
        await _account.LoadAsync();
        // Set before StartAsync because auto-connect is skipped while the welcome is showing.
        ShowWelcome = !_settings.Data.WelcomeSeen;
        await StartAsync();
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // StartAsync is also the retry command, so it clears the previous error first.
        IsStarting = true;
        StartError = null;
        await _plus.LoadLastKnownAsync();
        try
        {
            await _devices.StartAsync();
        }
        catch (Exception error)
        {
            _log.LogError(error, "start: no API connection");
            StartError = "DORTEVO couldn’t reach its servers. Check your connection and try again.";
            IsStarting = false;
            // Automatic retries are only scheduled when a resume is pending. Otherwise the user
            // retries through the command.
            if (_resume is not null)
            {
                _ = ResumeAfterFailedStartAsync();
            }
            return;
        }

        await _connection.RestoreAsync();
        // Account and Plus refresh run concurrently, and both must finish before startup ends.
        await Task.WhenAll(_account.RefreshAsync(), _plus.RefreshAsync());
        IsStarting = false;
        // Price loading is not awaited.
        _plus.LoadPricesAsync(PriceCountry);
        _ = Locations.ShowAsync(false);
        // A pending resume takes precedence over connect-on-launch. It is cleared first so a later
        // start cannot repeat it.
        if (_resume is { } resume)
        {
            _resume = null;
            _log.LogInformation("start: taking over the connection to {Location}", resume.Entry.Label);
            _ = _connection.ResumeAsync(resume.Entry, resume.Exit);
        }
        else if (_connectOnLaunch && _settings.Data.ConnectOnLaunch && _connection.Phase == ConnectionPhase.Disconnected && !ShowWelcome)
        {
            _ = _connection.ConnectAsync(Home.Location);
        }
    }

    // The API didn't answer. If there's still a tunnel to resume, retry the start a few
    // times while the network is up; after that, take the tunnel over without a start.
    private async Task ResumeAfterFailedStartAsync()
    {
        if (_resume is not { } resume)
        {
            return;
        }
        // Each failed start calls this again. With the network up, the retries wait 10, 20 and 30
        // seconds. The fourth failure, or any failure while offline, takes the tunnel over
        // directly.
        if (_platform.IsNetworkAvailable && _resumeStarts < 3)
        {
            _resumeStarts++;
            await Task.Delay(TimeSpan.FromSeconds(10 * _resumeStarts));
            // Checked again after the delay: the resume may have been consumed by a phase change,
            // or a manual retry may be running or have already succeeded.
            if (_resume is not null && StartError is not null && !IsStarting)
            {
                await StartAsync();
            }
            return;
        }
        _resume = null;
        _log.LogInformation("start: taking over the connection to {Location} without a start", resume.Entry.Label);
        await _connection.ResumeAsync(resume.Entry, resume.Exit);
    }

    /// <summary>
    /// Prices use the account's country first and fall back to the home IP's country code; both may
    /// be missing, giving null.
    /// </summary>
    private string? PriceCountry => _account.User?.Country?.Id ?? _connection.HomeIp?.Information?.CountryCode;

    public async Task HandleLinkAsync(Uri link)
    {
        // Only plus links carry a status worth reading; it is parsed from the query for logging
        // and the cancel check.
        var status = link.Host.Equals("plus", StringComparison.OrdinalIgnoreCase)
            ? System.Web.HttpUtility.ParseQueryString(link.Query)["status"] : null;
        _log.LogInformation("link: {Host}{Status}", link.Host, status is null ? "" : " status=" + status);
        switch (link.Host.ToLowerInvariant())
        {
            case "auth":
                if (await _account.CompleteSignInAsync(link))
                {
                    IsSignInOpen = false;
                    // The callback is taken and cleared before any await, so it can run at most
                    // once.
                    var then = _afterSignIn;
                    _afterSignIn = null;
                    await _plus.RefreshAsync();
                    // If sign-in reveals an existing Plus subscription, the Plus dialog closes and
                    // the pending callback is skipped.
                    if (_plus.IsPlus)
                    {
                        IsPlusOpen = false;
                    }
                    else
                    {
                        then?.Invoke();
                    }
                }
                break;
            case "plus":
                // The Plus dialog opens to show the result, except for a cancelled checkout when
                // the user is already Plus.
                if (status != "cancelled" || !_plus.IsPlus)
                {
                    IsPlusOpen = true;
                }
                await _plus.HandleReturnAsync(link);
                await _account.RefreshAsync();
                _plus.LoadPricesAsync(PriceCountry);
                break;
        }
    }

    public Task ConnectAsync(RecentLocation location)
    {
        ShowHome();
        // Switching while connected to a different target asks for confirmation first. The same
        // target, or no connection, connects directly.
        if (_connection.IsConnected && _connection.Target != location)
        {
            // Prefers the entry's place, then the target's label, then generic wording.
            var current = _connection.Entry?.Place ?? _connection.Target?.Label ?? "the current server";
            Confirm(new ConfirmRequest(
                $"Switch to {location.Label}?",
                $"DORTEVO disconnects from {current} and connects to {location.Label}. Traffic pauses for a few seconds.",
                Primary: "Switch", Danger: false,
                OnPrimary: () => _connection.ConnectAsync(location),
                Secondary: "Cancel"));
            return Task.CompletedTask;
        }
        return _connection.ConnectAsync(location);
    }

    [RelayCommand]
    public void ShowHome() => Page = Page.Home;

    public void ShowLocations(bool pickExit = false)
    {
        Page = Page.Locations;
        _ = Locations.ShowAsync(pickExit);
    }

    [RelayCommand]
    private void OpenLocations() => ShowLocations();

    [RelayCommand]
    public void ShowAccount()
    {
        Page = Page.Account;
        // Each visit to the account page refreshes the device list without awaiting it.
        _ = _account.RefreshDevicesAsync();
    }

    [RelayCommand]
    public void ShowSettings() => Page = Page.Settings;

    [RelayCommand]
    public void ShowPlus()
    {
        IsPlusOpen = true;
        // Prices are only requested when none are loaded yet.
        if (_plus.Prices.Count == 0)
        {
            _plus.LoadPricesAsync(PriceCountry);
        }
    }

    public void ClosePlus()
    {
        // Closing while a checkout waits for the browser or is being confirmed dismisses it.
        if (_plus.Checkout is CheckoutState.WaitingForBrowser or CheckoutState.Confirming)
        {
            _plus.Dismiss();
        }
        // The dialog closes whether or not a checkout was dismissed.
        IsPlusOpen = false;
    }

    public void ShowSignIn(string? purpose = null, Action? then = null)
    {
        // With no purpose given, the default account pitch is shown.
        SignIn.Purpose = purpose ?? "One account for every device. Use DORTEVO Plus everywhere you sign in.";
        _afterSignIn = then;
        IsSignInOpen = true;
    }

    [RelayCommand]
    private void OpenSignIn() => ShowSignIn();

    public void CloseSignIn()
    {
        _afterSignIn = null;
        IsSignInOpen = false;
    }

    public void Confirm(ConfirmRequest request) => Confirmation = request;

    [RelayCommand]
    private async Task ConfirmPrimaryAsync()
    {
        var request = Confirmation;
        if (request is null)
        {
            return;
        }
        // Cleared before running, so the dialog closes at once and a second press finds nothing. A
        // failing action is only logged.
        Confirmation = null;
        try
        {
            await request.OnPrimary();
        }
        catch (Exception error)
        {
            _log.LogError(error, "confirm: {Title} failed", request.Title);
        }
    }

    [RelayCommand]
    private void ConfirmCancel() => Confirmation = null;

    [RelayCommand]
    private void FinishWelcome()
    {
        // Persisted so the welcome is not shown on the next launch.
        _settings.Update(d => d with { WelcomeSeen = true });
        ShowWelcome = false;
    }

    [RelayCommand]
    private void WelcomeSignIn()
    {
        // The welcome closes before the sign-in dialog opens.
        FinishWelcome();
        ShowSignIn();
    }

    private async Task OnSignedInChangedAsync()
    {
        // Signed out, or in on another account: refresh Plus and its prices.
        await _plus.RefreshAsync();
        // Raised explicitly because the refresh may not change any Plus property, yet the account
        // behind it has changed.
        OnPropertyChanged(nameof(IsPlus));
        _plus.LoadPricesAsync(PriceCountry);
    }
}
