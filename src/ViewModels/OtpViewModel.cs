/*
 * Drives a one-time-code screen: it copies display text from a shared AuthFlowContext, checks the
 * typed code, sends it to the auth API and then moves the user on. The context is shared state
 * that supplies the challenge token and purpose, and this class writes back a refreshed token, the
 * accepted code and a verified flag for the password-reset step. A password-reset code leads to a
 * pushed ResetPasswordPage. Any other code is sent with device details, and a successful response
 * goes to the flow coordinator along with the current page. IsBusy stops verify and resend from
 * running at the same time.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPosMAUI.Controls;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class OtpViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly IDeviceIdService _deviceIdService;
    private readonly AuthFlowContext _flowContext;
    private readonly IAuthFlowCoordinator _authFlowCoordinator;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _title = "Verificación";

    [ObservableProperty]
    private string _subtitle = string.Empty;

    [ObservableProperty]
    private string _maskedEmail = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    public OtpViewModel(
        IAuthApiClient authApiClient,
        IDeviceIdService deviceIdService,
        AuthFlowContext flowContext,
        IAuthFlowCoordinator authFlowCoordinator)
    {
        _authApiClient = authApiClient;
        _deviceIdService = deviceIdService;
        _flowContext = flowContext;
        _authFlowCoordinator = authFlowCoordinator;
    }

    /// <summary>
    /// Call this before the page is shown, so it shows the current flow's text and any earlier
    /// typed code is cleared; the commands read the token and purpose from the context each time
    /// they run.
    /// </summary>
    public void LoadFromContext()
    {
        Title = _flowContext.Title;
        Subtitle = _flowContext.Subtitle;
        MaskedEmail = _flowContext.MaskedEmail;
        Code = string.Empty;
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // Drops repeat taps while a request is running; the finally block clears the flag on every
        // exit path, including the early returns.
        if (IsBusy)
            return;

        // Clears the previous error first, so an old message is not left on screen after a new
        // attempt.
        HasError = false;

        if (string.IsNullOrWhiteSpace(Code) || Code.Trim().Length < OtpInputView.DigitCount)
        {
            ErrorMessage = "Ingresá el código de 6 dígitos.";
            HasError = true;
            return;
        }

        IsBusy = true;

        try
        {
            if (_flowContext.Purpose == "PASSWORD_RESET")
            {
                var verifyResetResult = await _authApiClient.VerifyOtpAsync(
                    new VerifyOtpRequest
                    {
                        ChallengeToken = _flowContext.ChallengeToken,
                        Code = Code.Trim(),
                        RememberDevice = false
                    });

                // A null Data makes the state comparison true, so this branch also covers a
                // missing payload, and Data is known to be non-null after it.
                if (!verifyResetResult.Success || verifyResetResult.Data?.LoginState != LoginStates.PasswordResetReady)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(verifyResetResult.Message)
                        ? "Código incorrecto."
                        : verifyResetResult.Message;
                    HasError = true;
                    return;
                }

                // Keeps the existing token when the response has no new challenge; the stored code
                // and flag are read later by the reset step.
                _flowContext.ChallengeToken = verifyResetResult.Data.OtpChallenge?.ChallengeToken ?? _flowContext.ChallengeToken;
                _flowContext.PendingOtpCode = Code.Trim();
                _flowContext.PasswordResetOtpVerified = true;

                var currentResetPage = GetCurrentPage();
                if (currentResetPage != null)
                {
                    await currentResetPage.Navigation.PushAsync(GetService<ResetPasswordPage>());
                }

                return;
            }

            // Device details and RememberDevice are sent only on this login path; the reset
            // request above leaves them out and always sends RememberDevice as false.
            var deviceId = await _deviceIdService.GetDeviceIdAsync();

            var (ok, data, error) = await _authApiClient.VerifyOtpAsync(
                new VerifyOtpRequest
                {
                    ChallengeToken = _flowContext.ChallengeToken,
                    Code = Code.Trim(),
                    DeviceId = deviceId,
                    DeviceName = _deviceIdService.GetDeviceName(),
                    Platform = _deviceIdService.GetPlatform(),
                    RememberDevice = _flowContext.RememberDevice
                });

            // This check comes before the ok check, so a trial or subscription expired state shows
            // the error message even if the call reported success.
            if (IsSubscriptionExpiredState(data?.LoginState))
            {
                ErrorMessage = error;
                HasError = true;
                return;
            }

            if (!ok || data == null)
            {
                ErrorMessage = error;
                HasError = true;
                return;
            }

            var currentPage = GetCurrentPage();
            if (currentPage != null)
            {
                await _authFlowCoordinator.HandleLoginResponseAsync(currentPage, data);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            // If resend fails, the old challenge token stays in place, and it is also kept when
            // the returned token is blank.
            var (ok, newChallenge, error) = await _authApiClient.ResendOtpAsync(_flowContext.ChallengeToken);

            if (!ok)
            {
                ErrorMessage = error;
                HasError = true;
                return;
            }

            if (!string.IsNullOrWhiteSpace(newChallenge))
                _flowContext.ChallengeToken = newChallenge;

            await Toast.Make("Te enviamos un nuevo código.").Show();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        var currentPage = GetCurrentPage();
        if (currentPage != null)
            await currentPage.Navigation.PopAsync();
    }

    private static bool IsSubscriptionExpiredState(string? loginState)
    {
        return loginState == LoginStates.TrialExpired
            || loginState == LoginStates.SubscriptionExpired;
    }

    private static Page? GetCurrentPage()
    {
        // Returns null when there is no application or window, so callers skip navigation instead
        // of throwing.
        var current = Application.Current?.Windows.FirstOrDefault()?.Page;

        // When the root is a NavigationPage, its visible page is returned, so pushes and pops act
        // on the top of that stack.
        if (current is NavigationPage navigationPage)
            return navigationPage.CurrentPage;

        return Application.Current?.Windows.FirstOrDefault()?.Page;
    }

    private static T GetService<T>() where T : class
    {
        // Throws InvalidOperationException when the application, handler or MAUI context is
        // missing. GetRequiredService also throws when the type is not registered.
        return Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<T>()
            ?? throw new InvalidOperationException();
    }
}
