using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORTEVO.Core.Services;

namespace DORTEVO.Core.ViewModels
{
    // The sign-in sheet. The ways people sign in: Apple, Google, X, a crypto
    // wallet, or email. Each method goes through AccountService, which starts
    // the sign-in for it.
    public sealed partial class SignInViewModel : ObservableObject
    {
        private readonly ShellViewModel _shell;
        private readonly AccountService _account;

        // Why the sheet is being shown, in words.
        [ObservableProperty]
        private string _purpose = "One account for every device. Use DORTEVO Plus everywhere you sign in.";

        public SignInViewModel(ShellViewModel shell, AccountService account)
        {
            _shell = shell;
            _account = account;
        }

        public AccountService Account { get => _account; }

        /// <summary>
        /// The key is what BeginSignIn receives, and the text is the button label. The list is
        /// static, so every sheet shows the same methods in this order.
        /// </summary>
        public static IReadOnlyList<SignInMethod> Methods { get; } = new[]
        {
            new SignInMethod("apple", "Continue with Apple"),
            new SignInMethod("google", "Continue with Google"),
            new SignInMethod("twitter", "Continue with X"),
            new SignInMethod("wallet", "Continue with a wallet"),
            new SignInMethod("email", "Continue with email"),
        };

        /// <summary>
        /// Only the method's key is passed on to AccountService.
        /// </summary>
        [RelayCommand]
        private void Use(SignInMethod method) => _account.BeginSignIn(method.Key);

        [RelayCommand]
        private void Reopen() => _account.ReopenSignIn();

        [RelayCommand]
        private void Cancel()
        {
            // Cancels the sign-in that AccountService started, before the sheet closes.
            _account.CancelSignIn();
            _shell.CloseSignIn();
        }
    }
}
