using System.Text.RegularExpressions;
using System.Web;
using Avalonia.Headless.XUnit;
using DORTEVO.Core.Auth;
using DORTEVO.Core.Services;
using DORTEVO.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DORTEVO.App.Tests.ConnectionJobTests;

namespace DORTEVO.App.Tests;

public class AccountJobTests
{
    /// <summary>The id.vendor.example pages the program opened, in order, as the browser stand-in logged them.</summary>
    private static string[] Opened()
    {
        var log = Path.Combine(Environment.GetEnvironmentVariable("XDG_STATE_HOME")!, "dortevo", "browser.log");
        return File.Exists(log)
            ? Regex.Matches(File.ReadAllText(log), Regex.Escape(MelsabexWeb.BaseUrl) + @"/\S+").Select(m => m.Value).ToArray()
            : [];
    }

    /// <summary>
    /// Runs <paramref name="open"/>, waits for the page it opens, asks the API stand-in for that page
    /// as the browser does and returns the dortevo:// link the page sends back.
    /// </summary>
    private static async Task<Uri> BrowseAsync(StandIns stubs, Action open)
    {
        var before = Opened().Length;
        open();
        await Until(() => Opened().Length > before);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(stubs.ApiUrl + Opened()[before][MelsabexWeb.BaseUrl.Length..]);
        return page.Headers.Location!;
    }

    private static async Task<ShellViewModel> StartAsync(IServiceProvider services)
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        await shell.InitializeAsync(connectOnLaunch: false);
        return shell;
    }

    /// <summary>Opens the sign-in sheet with <paramref name="sheet"/>, signs in with Apple and hands the link back.</summary>
    private static async Task SignInAsync(StandIns stubs, ShellViewModel shell, Action sheet)
    {
        sheet();
        Assert.True(shell.IsSignInOpen);
        await shell.HandleLinkAsync(await BrowseAsync(stubs, () => shell.SignIn.UseCommand.Execute(SignInViewModel.Methods[0])));
        Assert.True(shell.Account.IsSignedIn);
    }

    [AvaloniaFact]
    public async Task SignInFromTheWelcome()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        Assert.True(shell.ShowWelcome);

        shell.WelcomeSignInCommand.Execute(null);
        await BrowseAsync(stubs, () => shell.SignIn.UseCommand.Execute(SignInViewModel.Methods[4]));
        Assert.True(shell.SignIn.Account.IsSigningIn);
        // Open Browser Again asks for the same sign-in, and its page's link completes it.
        await shell.HandleLinkAsync(await BrowseAsync(stubs, () => shell.SignIn.ReopenCommand.Execute(null)));

        Assert.False(shell.IsSignInOpen);
        Assert.False(shell.ShowWelcome);
        Assert.Equal("person@example.com", shell.Account.Email);
        await Until(() => shell.Account.Devices.Count == 1);
        Assert.True(shell.Account.Devices[0].IsCurrent);
    }

    [AvaloniaFact]
    public async Task SignInTakesOnlyItsOwnLink()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var account = shell.SignIn.Account;

        shell.OpenSignInCommand.Execute(null);
        var link = await BrowseAsync(stubs, () => shell.SignIn.UseCommand.Execute(SignInViewModel.Methods[1]));
        var state = HttpUtility.ParseQueryString(link.Query)["state"]!;
        await shell.HandleLinkAsync(new Uri(link.OriginalString.Replace(state, "someone-elses")));
        Assert.False(account.IsSignedIn);
        Assert.True(account.IsSigningIn);

        // The right state with a code the server never issued: the exchange fails and says so.
        await shell.HandleLinkAsync(new Uri($"dortevo://auth?code=forged&state={state}"));
        Assert.False(account.IsSignedIn);
        Assert.False(account.IsSigningIn);
        Assert.False(string.IsNullOrEmpty(account.SignInError));

        // A sign-in cancelled in the app ignores the link its page sends back later.
        var late = await BrowseAsync(stubs, () => shell.SignIn.UseCommand.Execute(SignInViewModel.Methods[1]));
        shell.SignIn.CancelCommand.Execute(null);
        Assert.False(shell.IsSignInOpen);
        await shell.HandleLinkAsync(late);
        Assert.False(account.IsSignedIn);
    }

    [AvaloniaFact]
    public async Task AccountSignsDevicesOutAndDeletes()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        shell.ShowAccount();
        await SignInAsync(stubs, shell, () => shell.Account.SignInCommand.Execute(null));

        // A second clean user running the program signs in to the same account.
        CleanUser.Use();
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", stubs.ApiUrl);
        await using var laptop = stubs.Services();
        var other = await StartAsync(laptop);
        await SignInAsync(stubs, other, () => other.OpenSignInCommand.Execute(null));

        shell.ShowAccount();
        await Until(() => shell.Account.Devices.Count == 2);
        Assert.True(shell.Account.Devices[0].IsCurrent);
        shell.Account.SignOutDeviceCommand.Execute(shell.Account.Devices[1]);
        Assert.False(shell.Confirmation!.Danger);
        await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
        Assert.Single(shell.Account.Devices);

        // The device signed out elsewhere finds its user gone on its next refresh and forgets it.
        await laptop.GetRequiredService<AccountService>().RefreshAsync();
        Assert.False(other.Account.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "dortevo", "account.dat")));

        shell.Account.SignOutCommand.Execute(null);
        Assert.True(shell.Account.IsSignedIn);
        Assert.False(shell.Confirmation!.Danger);
        await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
        Assert.False(shell.Account.IsSignedIn);

        await SignInAsync(stubs, shell, () => shell.Account.SignInCommand.Execute(null));
        shell.Account.DeleteAccountCommand.Execute(null);
        Assert.True(shell.Confirmation!.Danger);
        await shell.ConfirmPrimaryCommand.ExecuteAsync(null);
        Assert.False(shell.Account.IsSignedIn);

        var before = Opened().Length;
        shell.Account.ManageCommand.Execute(null);
        await Until(() => Opened().Length > before);
        Assert.Equal(MelsabexWeb.Billing, Opened()[before]);
    }

    [AvaloniaFact]
    public async Task PlusChecksOutAfterSigningInAndTurnsOn()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var plus = shell.Plus;
        await Until(() => shell.Locations.HasLocked);

        // 127.0.0.1 is in Austria in the stand-in's catalog, so the prices are in euros.
        shell.ShowPlus();
        await Until(() => plus.HasPrices);
        Assert.All(plus.Options, o => Assert.Equal("EUR", o.Price.Currency));
        Assert.True(plus.Selected!.IsBestValue);
        Assert.Contains($"{plus.Selected.Amount} per year", plus.Footnote);
        var chosen = plus.Options.First(o => !o.IsBestValue && o.Price.Months > 1);
        plus.SelectCommand.Execute(chosen);
        Assert.StartsWith($"{chosen.Amount} every", plus.Footnote);

        // Signed out, Continue signs in first and then carries on to the checkout of the chosen price.
        plus.ContinueCommand.Execute(null);
        var signedIn = await BrowseAsync(stubs, () => shell.SignIn.UseCommand.Execute(SignInViewModel.Methods[2]));
        var back = await BrowseAsync(stubs, () => _ = shell.HandleLinkAsync(signedIn));
        Assert.Contains($"price={chosen.Price.Id}&", Opened()[^1]);
        Assert.False(shell.IsSignInOpen);
        Assert.Equal(CheckoutState.WaitingForBrowser, plus.Checkout);

        // The billing stand-in never takes a payment. The prices reload on the way back, and the
        // chosen one stays chosen, so Try Again checks it out again.
        var shown = plus.Options[0];
        await shell.HandleLinkAsync(back);
        Assert.Equal(CheckoutState.Failed, plus.Checkout);
        await Until(() => plus.Options.FirstOrDefault() != shown);
        await BrowseAsync(stubs, () => plus.TryAgainCommand.Execute(null));
        Assert.Contains($"price={chosen.Price.Id}&", Opened()[^1]);
        Assert.Equal(CheckoutState.WaitingForBrowser, plus.Checkout);

        // Cancel stops the checking: Plus turning on now goes unseen.
        plus.CancelCheckoutCommand.Execute(null);
        Assert.Equal(CheckoutState.Idle, plus.Checkout);
        stubs.PlusOn(services.GetRequiredService<DeviceService>().Current!.Id);
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.False(shell.IsPlus);

        plus.ContinueCommand.Execute(null);
        await Until(() => plus.Checkout == CheckoutState.Succeeded);
        await Until(() => !shell.Locations.HasLocked && shell.Locations.FreeCountries.Count > 0);
        plus.DoneCommand.Execute(null);
        shell.Home.AddHopCommand.Execute(null);
        Assert.True(shell.Locations.IsPickingExit);
        Assert.False(shell.IsPlusOpen);
    }

    [AvaloniaFact]
    public async Task CheckoutReturnsFollowTheirStatus()
    {
        using var stubs = new StandIns();
        await using var services = stubs.Services();
        var shell = await StartAsync(services);
        var plus = services.GetRequiredService<PlusService>();
        await Until(() => plus.Prices.Count > 0);

        plus.BeginCheckout(plus.Prices[0]);
        await shell.HandleLinkAsync(new Uri("dortevo://plus?status=failed"));
        Assert.Equal(CheckoutState.Failed, plus.Checkout);
        Assert.True(shell.IsPlusOpen);
        // No status means the payment went through, so the app confirms it and keeps checking.
        await shell.HandleLinkAsync(new Uri("dortevo://plus"));
        Assert.Equal(CheckoutState.Confirming, plus.Checkout);
        await shell.HandleLinkAsync(new Uri("dortevo://plus?status=cancelled"));
        Assert.Equal(CheckoutState.Idle, plus.Checkout);

        stubs.PlusOn(services.GetRequiredService<DeviceService>().Current!.Id);
        await shell.HandleLinkAsync(new Uri("dortevo://plus"));
        Assert.Equal(CheckoutState.Succeeded, plus.Checkout);
        // A cancelled return once Plus is on leaves the sheet closed.
        shell.Plus.DoneCommand.Execute(null);
        await shell.HandleLinkAsync(new Uri("dortevo://plus?status=cancelled"));
        Assert.False(shell.IsPlusOpen);
    }

    [AvaloniaFact]
    public async Task RemembersThePlanWhenTheRefreshFails()
    {
        using var stubs = new StandIns();
        await using (var first = stubs.Services())
        {
            var shell = await StartAsync(first);
            stubs.PlusOn(first.GetRequiredService<DeviceService>().Current!.Id);
            await first.GetRequiredService<PlusService>().RefreshAsync();
            Assert.True(shell.IsPlus);
        }

        // The next start can't reach the servers.
        Environment.SetEnvironmentVariable("DORTEVO_API_URL", "http://127.0.0.1:1");
        await using var second = stubs.Services();
        var again = await StartAsync(second);
        await second.GetRequiredService<PlusService>().RefreshAsync();
        Assert.True(again.IsPlus);
    }
}
