/*
 * Collects an e-mail, asks the auth API for a reset code, fills the shared AuthFlowContext with
 * the challenge the server returns and pushes OtpPage onto the current navigation stack. IsBusy
 * guards against a second request while one is running. It is reset in the finally block even when
 * the call throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

/// <summary>
/// Step 1 of the password reset: asks for a code by e-mail, then OtpPage verifies it on its
/// PASSWORD_RESET branch and ResetPasswordPage takes the new password.
/// </summary>
public partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly AuthFlowContext _flowContext;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    public ForgotPasswordViewModel(IAuthApiClient authApiClient, AuthFlowContext flowContext)
    {
        _authApiClient = authApiClient;
        _flowContext = flowContext;
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Clears an earlier error before checking again, so a corrected field hides the old
        // message.
        HasError = false;
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = "Ingresá tu correo.";
            HasError = true;
            return;
        }

        IsBusy = true;
        try
        {
            var (success, data, message) = await _authApiClient.ForgotPasswordAsync(new ForgotPasswordRequest { Email = Email.Trim() });
            if (!success || data is null)
            {
                // The server's message is shown as it came.
                ErrorMessage = message;
                HasError = true;
                return;
            }

            // OtpViewModel branches on this exact purpose; the code is not verified yet.
            _flowContext.ChallengeToken = data.ChallengeToken;
            _flowContext.MaskedEmail = data.MaskedEmail;
            _flowContext.Purpose = "PASSWORD_RESET";
            _flowContext.Title = "Recuperar contraseña";
            // The server's message becomes the subtitle of the code screen. The pending code and
            // the verified flag are reset so that values left from an earlier flow do not carry
            // over.
            _flowContext.Subtitle = message;
            _flowContext.PendingOtpCode = string.Empty;
            _flowContext.PasswordResetOtpVerified = false;

            var current = GetCurrentPage();
            if (current is not null)
            {
                await current.Navigation.PushAsync(GetService<OtpPage>());
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        var current = GetCurrentPage();
        if (current is not null)
        {
            await current.Navigation.PopAsync();
        }
    }

    private static Page? GetCurrentPage()
    {
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        // Inside a NavigationPage the visible page is its current page, so pushes and pops act on
        // that stack.
        return root is NavigationPage nav ? nav.CurrentPage : root;
    }

    private static T GetService<T>() where T : class
    {
        // Throws when the app has no handler yet or the page is not registered as a service.
        return Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<T>()
            ?? throw new InvalidOperationException();
    }
}
