/*
 * Opens the program's main window in a headless Avalonia app on a clean user, then checks that the
 * sidebar, each dialog and the welcome view show their view models' text with no binding warnings.
 * Each test's constructor points the user folders at a fresh temporary directory and installs a
 * BindingErrors sink as Avalonia's process-wide logger. It then builds the services the program
 * builds, shows the window and settles the dispatcher. DisposeAsync removes the sink before
 * disposing the services. The environment variables and the logger sink are shared by the whole
 * process, so tests run one at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DORTEVO.App.Views;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DORTEVO.App.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORTEVO.App.Tests;

public static class TestApp
{
    /// <summary>
    /// Headless drawing is off, so the Skia backend configured just before does the rendering.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>What Avalonia logs about bindings while a view is open.</summary>
public sealed class BindingErrors : ILogSink
{
    public List<string> Seen { get; } = new();
    /// <summary>
    /// Only warnings and above from the Binding area reach Log, so other Avalonia log traffic never
    /// counts as a binding error.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    public void Log(LogEventLevel level, string area, object? source, string template) => Seen.Add(template);
    /// <summary>
    /// The values are appended after the template, joined by " | ", so a failing assertion shows
    /// what the binding reported.
    /// </summary>
    public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values) =>
        Seen.Add(template + " " + string.Join(" | ", values));
}

/// <summary>A clean user for the program: its own folders, and an API address nothing answers.</summary>
public static class CleanUser
{
    public static void Use()
    {
        // Each call makes a new temporary directory, so files one test writes are not read by the
        // next; the variables below name subfolders of it, which this method does not create.
        var home = Directory.CreateTempSubdirectory("dortevo-").FullName;
        foreach (var name in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_STATE_HOME", "XDG_RUNTIME_DIR" })
            Environment.SetEnvironmentVariable(name, Path.Combine(home, name.ToLowerInvariant()));
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", "http://127.0.0.1:1");
    }
}

public class ViewTests : IAsyncLifetime
{
    private readonly BindingErrors _errors = new();
    private readonly ServiceProvider _services;
    private readonly ShellViewModel _shell;
    private readonly MainWindow _window;

    public ViewTests()
    {
        CleanUser.Use();
        // The sink is set before the window is built, so warnings raised while its bindings first
        // attach are caught too.
        Logger.Sink = _errors;
        _services = App.ConfigureServices();
        _shell = _services.GetRequiredService<ShellViewModel>();
        _window = new MainWindow(_shell, _services.GetRequiredService<SettingsService>(), () => { });
        _window.Show();
        // Runs the queued dispatcher work and a layout pass so the window is laid out before any
        // assertion.
        Settle();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Ends the program's services, as quitting does, and this test's log sink.</summary>
    public async Task DisposeAsync()
    {
        // The sink is cleared first, so anything logged while the services shut down does not land
        // in this test's list.
        Logger.Sink = null;
        await _services.DisposeAsync();
    }

    /// <summary>
    /// Dispatcher jobs run on both sides of the layout pass, because jobs can change what needs
    /// laying out and layout can queue further jobs.
    /// </summary>
    private void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        _window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Distinct only collapses repeated warnings in the failure message; the count still includes
    /// every one.
    /// </summary>
    private void NoBindingErrors() => Assert.True(_errors.Seen.Count == 0, string.Join("\n", _errors.Seen.Distinct()));

    /// <summary>
    /// Matches the exact text of visible TextBlocks only, so text under a hidden parent does not
    /// count.
    /// </summary>
    private static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);

    [AvaloniaFact]
    public void MainWindowShowsTheSidebarAndTheConnection()
    {
        Assert.True(Shows(_window, _shell.Home.Title));
        Assert.True(Shows(_window, _shell.Locations.Title));
        NoBindingErrors();
    }

    [AvaloniaTheory]
    [InlineData("SignInDialog")]
    [InlineData("PlusDialog")]
    [InlineData("AccountDialog")]
    [InlineData("PreferencesDialog")]
    [InlineData("AboutDialog")]
    [InlineData("ConfirmDialog")]
    public void EachDialogOpensWithItsViewModelsText(string name)
    {
        string text;
        // Each case opens one dialog the way the program does, through the shell view model or the
        // window, and picks a string that dialog must display. The default case opens
        // ConfirmDialog with a request whose body text is checked.
        switch (name)
        {
            case "SignInDialog": _shell.ShowSignIn(); text = _shell.SignIn.Purpose; break;
            case "PlusDialog": _shell.ShowPlus(); text = _shell.Plus.ContinueText; break;
            case "AccountDialog": _shell.ShowAccount(); text = _shell.Account.PlanTitle; break;
            case "PreferencesDialog": _shell.ShowSettings(); text = SettingsViewModel.DnsOptions[0].Name; break;
            case "AboutDialog": _window.ShowAbout(); text = _shell.Settings.Version; break;
            default:
                _shell.Confirm(new ConfirmRequest("Switch?", "Traffic pauses.", "Switch", true, () => Task.CompletedTask));
                text = "Traffic pauses.";
                break;
        }
        Settle();

        // The control is looked up by the InlineData name, so the name must match the dialog's
        // name in the window. A missing name gives null, and the next line throws.
        var dialog = _window.FindControl<Control>(name)!;
        Assert.True(dialog.IsEffectivelyVisible);
        Assert.True(Shows(dialog, text), $"{name} doesn't show \"{text}\"");
        NoBindingErrors();
    }

    [AvaloniaFact]
    public void WelcomeViewGetStartedLeavesIt()
    {
        _shell.ShowWelcome = true;
        Settle();
        var welcome = _window.GetVisualDescendants().OfType<WelcomeView>().Single();
        Assert.True(welcome.IsEffectivelyVisible);

        var start = welcome.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Get Started");
        // The command is run directly rather than through a click, so this checks the button's
        // binding and its effect, not input handling.
        start.Command!.Execute(null);
        Settle();

        Assert.False(_shell.ShowWelcome);
        NoBindingErrors();
    }
}
