/*
 * Exposes the app's settings to the Settings view: most properties read from and write through
 * SettingsService, while LaunchAtLogin and Version come from the platform. Settings that change
 * the tunnel go through ChangeConnection, which saves the change and then, only while connected,
 * asks the shell with a ConfirmRequest, reconnects at once, or does nothing, depending on the
 * saved reconnect policy. Static option lists supply the entries that the Dns, Reconnect and Theme
 * properties map to and from.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Services;

namespace DORTEVO.Core.ViewModels;

// One dns provider offered in Settings.
public sealed record DnsOption(DnsProvider Provider, string Name, string Detail)
{
    /// <summary>
    /// Shows the name then the detail, e.g. "Quad9, Blocks malicious domains · Default".
    /// </summary>
    public override string ToString() => Name + ", " + Detail;
}

// A labelled pair for the radio-option settings.
public sealed record Choice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly SettingsService _settings;
    private readonly ConnectionService _connection;
    private readonly IPlatform _platform;

    public SettingsViewModel(ShellViewModel shell, SettingsService settings, ConnectionService connection, IPlatform platform)
    {
        _shell = shell;
        _settings = settings;
        _connection = connection;
        _platform = platform;
        // Any settings change re-plays in the view, radios and all.
        _settings.PropertyChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public string Version => _platform.AppVersion;

    public bool AdvancedObfuscation
    {
        get => _settings.Data.AdvancedObfuscation;
        set => ChangeConnection(d => d with { AdvancedObfuscation = value },
            value ? "Reconnect to turn on obfuscation?" : "Reconnect to turn off obfuscation?");
    }

    public DnsProvider Dns => _settings.Data.Dns;

    /// <summary>
    /// If the saved provider is not in DnsOptions, this falls back to the first entry's name,
    /// "Quad9".
    /// </summary>
    public string DnsName => DnsOptions.FirstOrDefault(o => o.Provider == Dns)?.Name ?? DnsOptions[0].Name;

    [RelayCommand]
    private void ChooseDns(DnsOption option)
    {
        // Picking the provider already in use returns here, so nothing is saved and no reconnect
        // is offered.
        if (option.Provider == Dns) return;
        ChangeConnection(d => d with { Dns = option.Provider }, $"Reconnect to use {option.Name}?");
    }

    public Choice<ReconnectPolicy> Reconnect
    {
        // Maps the saved policy back to its labelled entry in ReconnectChoices; the setter stores
        // only the entry's Value.
        get => ReconnectChoices.First(c => c.Value == _settings.Data.Reconnect);
        set => _settings.Update(d => d with { Reconnect = value.Value });
    }

    public bool ConnectOnLaunch
    {
        get => _settings.Data.ConnectOnLaunch;
        set => _settings.Update(d => d with { ConnectOnLaunch = value });
    }

    public bool LaunchAtLogin
    {
        get => _platform.LaunchAtLogin;
        // This value is held by the platform, not SettingsService, so the settings-change handler
        // in the constructor never fires for it and the change is raised here instead.
        set { _platform.LaunchAtLogin = value; OnPropertyChanged(); }
    }

    public bool KeepInTray
    {
        get => _settings.Data.KeepInTray;
        set => _settings.Update(d => d with { KeepInTray = value });
    }

    public Choice<AppTheme> Theme
    {
        get => ThemeChoices.First(c => c.Value == _settings.Data.Theme);
        set => _settings.Update(d => d with { Theme = value.Value });
    }

    [RelayCommand]
    private void Support() => _platform.OpenUrl("https://vpn-vendor.example/support/contact");

    [RelayCommand]
    private void Terms() => _platform.OpenUrl("https://vpn-vendor.example/legal/terms-of-service");

    [RelayCommand]
    private void Privacy() => _platform.OpenUrl("https://vpn-vendor.example/legal/privacy-policy");

    // Applies a setting that only takes effect on the next connection - by offering a reconnect, or
    // following the user's saved preference.
    private void ChangeConnection(System.Func<SettingsData, SettingsData> change, string question)
    {
        // The change is saved before the connection check, so while disconnected it is simply kept
        // for the next connection.
        _settings.Update(change);
        if (!_connection.IsConnected) return;
        // ReconnectPolicy.Later has no case here, so the saved change waits for the next
        // connection.
        switch (_settings.Data.Reconnect)
        {
            case ReconnectPolicy.AskFirst:
                // The primary button, "Reconnect", runs ReconnectAsync; Danger is false, and the
                // secondary button is labelled "Later".
                _shell.Confirm(new(question,
                    "DORTEVO reconnects to apply it. Traffic pauses for a few seconds. You can change this prompt in Settings › When a change needs a reconnect.",
                    "Reconnect", false, _connection.ReconnectAsync, "Later"));
                break;
            case ReconnectPolicy.Always:
                _connection.ReconnectAsync();
                break;
        }
    }

    /// <summary>
    /// The order here is the order shown, and the first entry also serves as DnsName's fallback.
    /// </summary>
    public static IReadOnlyList<DnsOption> DnsOptions { get; } =
    [
        new(DnsProvider.Quad9, "Quad9", "Blocks malicious domains · Default"),
        new(DnsProvider.Cloudflare, "Cloudflare", "1.1.1.1 · Fast, no filtering"),
        new(DnsProvider.Google, "Google Public DNS", "8.8.8.8"),
        new(DnsProvider.AdGuard, "AdGuard DNS", "Blocks ads and trackers"),
    ];

    public static IReadOnlyList<Choice<ReconnectPolicy>> ReconnectChoices { get; } =
    [
        new(ReconnectPolicy.AskFirst, "Ask first"),
        new(ReconnectPolicy.Always, "Reconnect right away"),
        new(ReconnectPolicy.Later, "Wait for the next connection"),
    ];

    public static IReadOnlyList<Choice<AppTheme>> ThemeChoices { get; } =
    [
        new(AppTheme.System, "Use system setting"),
        new(AppTheme.Light, "Light"),
        new(AppTheme.Dark, "Dark"),
    ];
}

// A yes/no question for the shell to ask. Carries the action it gates.
public sealed record ConfirmRequest(
    string Title, string Message, string Primary, bool Danger,
    System.Func<Task> OnPrimary, string Secondary = "Cancel");
