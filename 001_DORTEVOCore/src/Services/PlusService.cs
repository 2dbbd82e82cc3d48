namespace DORTEVO.Core.Services;

using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using DORTEVO.Core.Api;
using DORTEVO.Core.Auth;
using DORTEVO.Core.Models;
using DORTEVO.Core.Platform;
using DORTEVO.Core.Storage;
using Microsoft.Extensions.Logging;

/* Melsabex Plus.

   Payment is web-first and deliberately short in the app:
   prices -> browser checkout -> poll until active -> give up after thirty
   minutes and let the customer re-check. */
public sealed partial class PlusService : ObservableObject
{
    private readonly AppApi app;
    private readonly AccountApi account;
    private readonly DeviceService devices;
    private readonly IPlatform platform;
    private readonly JsonFile<Subscription> lastKnown;
    private readonly ILogger<PlusService> log;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlus))]
    private Subscription subscription = Subscription.Free;

    /* what to show customers who have not subscribed yet.

       Plans pulls these; the list starts empty so the upgrade panel
       says what it is, and fills in once it arrives. */
    [ObservableProperty]
    private IReadOnlyList<Price> prices = Array.Empty<Price>();

    [ObservableProperty]
    private CheckoutState checkout = CheckoutState.Idle;

    /* Poll every four seconds, give up at thirty minutes. */
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(30);

    private CancellationTokenSource? watch;

    /* The price the current checkout was opened with, so it can be
       opened again. */
    private Price? checkoutPrice;

    public PlusService(
        AppApi app,
        AccountApi account,
        DeviceService devices,
        IPlatform platform,
        JsonFile<Subscription> lastKnown,
        ILogger<PlusService> log)
    {
        this.app = app;
        this.account = account;
        this.devices = devices;
        this.platform = platform;
        this.lastKnown = lastKnown;
        this.log = log;
    }

    public bool IsPlus => Subscription.IsPlus;

    /* Raised when the tier changes, so the rest of the app updates
       without polling. */
    public event EventHandler? PlusChanged;

    /* The plan seen at the last check wins over Free until the server
       answers again, so Plus does not disappear when offline. */
    public async Task LoadLastKnownAsync()
    {
        var remembered = await this.lastKnown.LoadAsync();
        // Only fills in while still on Free, so a plan already set by a refresh that finished
        // first is not overwritten by the older copy on disk. PlusChanged is not raised here.
        if (remembered is not null && Subscription == Subscription.Free)
        {
            Subscription = remembered;
        }
    }

    private async Task RememberAsync(Subscription subscription)
    {
        try
        {
            await this.lastKnown.SaveAsync(subscription);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the plan in memory stays current and the refresh
            // carries on.
            this.log.LogInformation(
                "plus: saving the plan failed: {Error}",
                ex.Message);
        }
    }

    /* Asked by the web checkout, not the account itself, so this has to
       carry the device token. */
    public async Task RefreshAsync()
    {
        var device = this.devices.Current;
        if (device is null)
        {
            return;
        }

        try
        {
            // The tier is read before the update so PlusChanged fires only when Plus turns on or
            // off, not on every answer.
            var was = IsPlus;
            Subscription = await this.app.SubscriptionAsync(device.Id);
            await RememberAsync(Subscription);
            if (was != IsPlus)
            {
                this.PlusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            this.log.LogWarning(ex, "plus: refresh failed");
        }
    }

    /* The plan page shows what each option costs. */
    public async Task LoadPricesAsync(string? countryCode)
    {
        try
        {
            var plans = await this.account.PlansAsync(countryCode);

            /* Plus only, or the first plan when none is called that. */
            var plan = plans.FirstOrDefault(p => p.Code == "plus") ?? plans.FirstOrDefault();
            // One-off prices are dropped and the rest sorted longest term first, e.g. 12, 6, 1
            // months. No plans at all gives an empty list.
            this.Prices = plan?.Prices
                .Where(p => p.Interval != "ONCE")
                .OrderByDescending(p => p.Months)
                .ToList() ?? new List<Price>();
        }
        catch (Exception ex)
        {
            // On failure the previous prices stay on screen.
            this.log.LogWarning(ex, "plus: prices failed");
        }
    }

    /* Sends the customer to the same checkout page the website uses, and
       watches for the result. */
    public void BeginCheckout(Price price)
    {
        this.checkoutPrice = price;
        this.Checkout = CheckoutState.WaitingForBrowser;
        this.platform.OpenUrl(MelsabexWeb.Checkout(price));
        this.Watch();
    }

    /* Puts the checkout back on screen; fine if it has already left, the
       browser keeps the page. */
    public void ReopenCheckout()
    {
        if (this.checkoutPrice is { } price)
        {
            this.platform.OpenUrl(MelsabexWeb.Checkout(price));
        }
    }

    /* The customer can walk away at any point; stop checking then. The
       server keeps watching, so a late payment still lands and the next
       refresh picks it up. */
    public void CancelCheckout()
    {
        this.watch?.Cancel();
        this.Checkout = CheckoutState.Idle;
    }

    /// <summary>
    /// Unlike CancelCheckout, this leaves any polling running.
    /// </summary>
    public void Dismiss() => this.Checkout = CheckoutState.Idle;

    /* The browser came back on melsabex://checkout. */
    public async Task HandleReturnAsync(Uri link)
    {
        // A link without a status reads as null and goes on to confirmation, the same as a
        // success.
        var outcome = HttpUtility.ParseQueryString(link.Query)["status"];
        if (outcome == "cancelled")
        {
            this.watch?.Cancel();
            this.Checkout = CheckoutState.Idle;
            return;
        }
        if (outcome == "failed")
        {
            this.watch?.Cancel();
            this.Checkout = CheckoutState.Failed;
            return;
        }

        /* The plan may already be here, in which case there is nothing
           left to confirm. */
        if (!this.IsPlus)
        {
            this.Checkout = CheckoutState.Confirming;
        }

        /* Ask the server itself rather than waiting for its next pass,
           since the payment has already gone through. */
        await this.ConfirmOnServerAsync();

        if (this.IsPlus)
        {
            this.Finish();
        }
        else
        {
            // Not Plus yet: Watch replaces any running loop, so the thirty-minute limit starts
            // again from here.
            this.Watch();
        }
    }

    private async Task ConfirmOnServerAsync()
    {
        var device = this.devices.Current;
        if (device is null)
        {
            return;
        }

        try
        {
            var was = IsPlus;
            this.Subscription = await this.app.RefreshSubscriptionAsync(device.Id);
            await this.RememberAsync(this.Subscription);
            if (was != IsPlus)
            {
                this.PlusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            this.log.LogInformation(
                "plus: refresh failed ({Error}); checking normally",
                ex.Message);
            // RefreshAsync catches its own errors, so this fallback never throws.
            await this.RefreshAsync();
        }
    }

    private void Watch()
    {
        this.watch?.Cancel();
        // The token cancels itself after thirty minutes. The loop holds this local source, so a
        // newer Watch that swaps the field stops the old loop through the Cancel above rather than
        // leaving two running.
        var cts = this.watch = new CancellationTokenSource(GiveUpAfter);

        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(PollEvery, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Waiting for the posted refresh keeps one refresh at a time; the next four-second
                // wait starts only after it finishes.
                var done = new TaskCompletionSource();
                this.platform.Post(async () =>
                {
                    await this.RefreshAsync();
                    // Checked again after the await so a checkout cancelled or timed out meanwhile
                    // is not marked Succeeded.
                    if (this.IsPlus && !cts.IsCancellationRequested)
                    {
                        this.Finish();
                    }
                    done.TrySetResult();
                });
                await done.Task;
            }
        });
    }

    private void Finish()
    {
        this.watch?.Cancel();
        this.Checkout = CheckoutState.Succeeded;
    }
}
