using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Models;
using DORTEVO.Core.Services;

namespace DORTEVO.Core.ViewModels
{
    // An option on the Plus screen, made observable so the plan picker can mark
    // one of them as selected.
    public sealed partial class PriceOption : ObservableObject
    {
        [ObservableProperty]
        private bool _isSelected;

        public PriceOption(Price price, bool best)
        {
            Price = price;
            IsBestValue = best;
        }

        public Price Price { get; }

        public string Title { get => Format.PeriodName(Price); }

        // What the card shows on its own line: how often it actually bills,
        // spelled out, so nobody has to do the division in their head.
        public string Subtitle { get => Format.Billing(Price); }

        public string Amount { get => Format.Money(Price.Amount, Price.Currency); }

        // True for whichever option is cheapest per month.
        public bool IsBestValue { get; }

        public override string ToString()
            => $"{Title}, {Amount}, {Subtitle}" + (IsBestValue ? ", best value" : "");
    }

    // DORTEVO Plus.
    public sealed partial class PlusViewModel : ObservableObject
    {
        private readonly ShellViewModel _shell;
        private readonly PlusService _plus;
        private readonly AccountService _account;

        public ObservableCollection<PriceOption> Options { get; } = new();

        public PlusViewModel(ShellViewModel shell, PlusService plus, AccountService account)
        {
            _shell = shell;
            _plus = plus;
            _account = account;

            // Any change on the service raises every property here, because an empty name means
            // all of them. A new price list rebuilds the cards first, so bindings read the new
            // set.
            _plus.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PlusService.Prices)) BuildOptions();
                OnPropertyChanged(string.Empty);
            };

            BuildOptions();
        }

        public PlusService Plus { get => _plus; }

        public bool HasPrices { get => Options.Count > 0; }

        public PriceOption? Selected { get => Options.FirstOrDefault(o => o.IsSelected); }

        public CheckoutState Checkout { get => _plus.Checkout; }

        public string ContinueText { get => "Continue to checkout"; }

        public string Footnote
        {
            get
            {
                var selected = Selected;
                if (selected == null) return "";

                // With 7 trial days on a $7.99 monthly plan, this reads "New subscribers paying by
                // card get 7 days free, then $7.99 per month."
                var trial = selected.Price.TrialDays > 0
                    ? $"New subscribers paying by card get {selected.Price.TrialDays} days free, then {selected.Amount} {Every(selected.Price)}. "
                    : $"{selected.Amount} {Every(selected.Price)}. ";

                return trial +
                    "You pay on id.brightwave.example and can cancel anytime there. Plus works on every device signed in with your BRIGHTWAVE ID.";
            }
        }

        [RelayCommand]
        private void Select(PriceOption? option)
        {
            // At most one option stays selected. Null, or an option not in the list, clears them
            // all.
            foreach (var o in Options) o.IsSelected = ReferenceEquals(o, option);
            // Selected and Footnote are worked out from the flags, so every binding is refreshed.
            OnPropertyChanged(string.Empty);
        }

        [RelayCommand]
        private void Continue()
        {
            var selected = Selected;
            if (selected == null) return;

            // Checkout is tied to an account, so finish signing in first if
            // needed and then carry straight on to it.
            if (!_account.IsSignedIn)
            {
                // The closure keeps the price chosen now, so changing the selection later does not
                // change what checkout starts with.
                _shell.ShowSignIn(
                    "Sign in first: DORTEVO Plus belongs to your BRIGHTWAVE ID, so it works on all your devices.",
                    () => _plus.BeginCheckout(selected.Price));
                return;
            }

            _plus.BeginCheckout(selected.Price);
        }

        [RelayCommand]
        private void HavePlus() =>
            _shell.ShowSignIn("Sign in with the BRIGHTWAVE ID that has DORTEVO Plus.", null);

        [RelayCommand]
        private void NotNow() => _shell.ClosePlus();

        [RelayCommand]
        private void Reopen() => _plus.ReopenCheckout();

        [RelayCommand]
        private void CancelCheckout() => _plus.CancelCheckout();

        [RelayCommand]
        private void Done()
        {
            _plus.Dismiss();
            _shell.ClosePlus();
        }

        /// <summary>
        /// This goes through Continue again, so the sign-in check and the current selection both
        /// apply.
        /// </summary>
        [RelayCommand]
        private void TryAgain() => Continue();

        private void BuildOptions()
        {
            var prices = _plus.Prices;

            // The value card is whichever plan is cheapest when you divide it
            // down to a month, unrounded. Ties go to the longer term — same unit
            // price, fewer renewals.
            var best = prices
                .OrderBy(p => p.Amount / p.Months)
                .ThenByDescending(p => p.Months)
                .FirstOrDefault();

            var chosen = Selected?.Price.Id;
            Options.Clear();
            // A plan that is the only one never gets the badge.
            foreach (var price in prices) Options.Add(new PriceOption(price, price == best && prices.Count > 1));

            // A reload keeps the price chosen when it is still offered; otherwise default to the
            // best value, which is what most people pick.
            var preselected = Options.FirstOrDefault(o => o.Price.Id == chosen)
                ?? Options.FirstOrDefault(o => o.IsBestValue) ?? Options.FirstOrDefault();
            if (preselected != null) preselected.IsSelected = true;
        }

        // "per month", "every 6 months", "per year".
        private static string Every(Price p)
        {
            // Single yearly, monthly and weekly periods read "per ...". Anything else uses the
            // period name, so 6 months gives "every 6 months".
            return p.Interval switch
            {
                "MONTH" when p.IntervalCount == 1 => "per month",
                "YEAR" when p.IntervalCount == 1 => "per year",
                "WEEK" when p.IntervalCount == 1 => "per week",
                _ => "every " + Format.PeriodName(p).ToLowerInvariant(),
            };
        }
    }
}
