/*
 * A MAUI login screen view model that holds bindable credential, error and subscription-block
 * state, checks the input, and sends a login request that includes the device identity. It then
 * branches on the returned login state. An expired trial or subscription shows the block panel. An
 * OTP challenge or a token result saves or clears the stored credentials, wipes the password field
 * and hands the response to the flow coordinator along with the current page. InitializeAsync
 * prefills saved credentials. Contact commands fall back to a toast when the launcher throws, and
 * navigation resolves pages from the MAUI service container.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly IDeviceIdService _deviceIdService;
    private readonly IAuthFlowCoordinator _authFlowCoordinator;
    /// <summary>
    /// Shared flow state; LoginAsync writes RememberDevice into it before the API call.
    /// </summary>
    private readonly AuthFlowContext _authFlowContext;
    private readonly ILoginCredentialsStore _loginCredentialsStore;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Defaults to true and only takes effect when LoginAsync copies it into the flow context.
    /// </summary>
    [ObservableProperty]
    private bool _rememberDevice = true;

    /// <summary>
    /// Defaults to true; PersistCredentialsAsync uses it to decide between saving the username and
    /// password and clearing the store.
    /// </summary>
    [ObservableProperty]
    private bool _rememberCredentials = true;

    [ObservableProperty]
    private bool _isSubscriptionBlocked;

    [ObservableProperty]
    private string _subscriptionBlockMessage = string.Empty;

    [ObservableProperty]
    private string _subscriptionPriceText = string.Empty;

    public LoginViewModel(
        IAuthApiClient authApiClient,
        IDeviceIdService deviceIdService,
        IAuthFlowCoordinator authFlowCoordinator,
        AuthFlowContext authFlowContext,
        ILoginCredentialsStore loginCredentialsStore)
    {
        _authApiClient = authApiClient;
        _deviceIdService = deviceIdService;
        _authFlowCoordinator = authFlowCoordinator;
        _authFlowContext = authFlowContext;
        _loginCredentialsStore = loginCredentialsStore;
    }

    /// <summary>
    /// When nothing is saved, the fields keep their current values. When credentials are found,
    /// RememberCredentials is also forced back on.
    /// </summary>
    public async Task InitializeAsync()
    {
        var (savedUsername, savedPassword, hasSaved) = await _loginCredentialsStore.LoadAsync();
        if (!hasSaved)
        {
            return;
        }

        RememberCredentials = true;
        Username = savedUsername;
        Password = savedPassword;
    }

    [RelayCommand]
    private async Task OpenContactAsync()
    {
        try
        {
            // Uses the dialer where supported and otherwise opens the launcher; an exception from
            // either path is swallowed and the contact text is shown as a toast instead.
            if (PhoneDialer.Default.IsSupported)
            {
                PhoneDialer.Default.Open("+540000000000");
                return;
            }

            await Launcher.Default.OpenAsync($"https://wa.me/540000000000");
        }
        catch
        {
            await Toast.Make("Contacto: +54 0000 000000").Show();
        }
    }

    [RelayCommand]
    private async Task OpenSupportEmailAsync()
    {
        try
        {
            await Launcher.Default.OpenAsync("mailto:soporte@soporte-pos.example");
        }
        catch
        {
            await Toast.Make("soporte@soporte-pos.example").Show();
        }
    }

    [RelayCommand]
    private async Task OpenWhatsAppAsync()
    {
        try
        {
            await Launcher.Default.OpenAsync("https://wa.me/540000000000");
        }
        catch
        {
            await Toast.Make("WhatsApp: +54 0000 000000").Show();
        }
    }

    [RelayCommand]
    private void Exit()
    {
        // Does nothing when there is no current application.
        Application.Current?.Quit();
    }

    [RelayCommand]
    private async Task GoToRegisterAsync()
    {
        // When there is no app or window, navigation is skipped silently, while GetService throws
        // if the container cannot be reached.
        var current = GetCurrentPage();
        if (current is null)
        {
            return;
        }

        await current.Navigation.PushAsync(GetService<RegisterPage>());
    }

    [RelayCommand]
    private async Task GoToForgotPasswordAsync()
    {
        var current = GetCurrentPage();
        if (current is null)
        {
            return;
        }

        await current.Navigation.PushAsync(GetService<ForgotPasswordPage>());
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Re-entry guard: a second tap while a request is running returns with no effect, because
        // IsBusy is reset only in the finally block.
        if (IsBusy)
        {
            return;
        }

        ClearErrors();
        // Hides any block panel left over from a previous attempt.
        IsSubscriptionBlocked = false;

        // Whitespace-only input counts as empty, and this check runs before IsBusy is set.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Ingresá usuario y contraseña.";
            HasError = true;
            return;
        }

        IsBusy = true;

        try
        {
            // The username is trimmed, but the password is sent exactly as typed.
            _authFlowContext.RememberDevice = RememberDevice;
            var deviceId = await _deviceIdService.GetDeviceIdAsync();

            var (success, data, message) = await _authApiClient.LoginAsync(
                new LoginRequest
                {
                    Username = Username.Trim(),
                    Password = Password,
                    DeviceId = deviceId,
                    DeviceName = _deviceIdService.GetDeviceName(),
                    Platform = _deviceIdService.GetPlatform()
                });

            // This runs before the success check, so an expired state always shows the block panel
            // with the server message and saves no credentials.
            if (IsSubscriptionExpiredState(data?.LoginState))
            {
                ShowSubscriptionBlock(data?.Subscription, message);
                return;
            }

            // Checked before the token test, so a challenge response goes on to the coordinator
            // whatever its success flag or token.
            if (data?.LoginState == LoginStates.OtpRequired && data.OtpChallenge is not null)
            {
                await PersistCredentialsAsync();
                // PersistCredentialsAsync reads Password, so clearing it earlier would save an
                // empty password.
                Password = string.Empty;

                var currentPage = GetCurrentPage();
                if (currentPage is not null)
                {
                    await _authFlowCoordinator.HandleLoginResponseAsync(currentPage, data);
                }

                return;
            }

            // Every other failure, including a missing payload or a blank token, shows the server
            // message as an inline error.
            if (!success || data is null || string.IsNullOrWhiteSpace(data.Token))
            {
                ErrorMessage = message;
                HasError = true;
                return;
            }

            await PersistCredentialsAsync();
            Password = string.Empty;

            var page = GetCurrentPage();
            if (page is not null)
            {
                await _authFlowCoordinator.HandleLoginResponseAsync(page, data);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearErrors()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }

    private void ShowSubscriptionBlock(SubscriptionInfo? subscription, string message)
    {
        IsSubscriptionBlocked = true;
        SubscriptionBlockMessage = message;
        // Stays empty when the response carries no subscription details.
        SubscriptionPriceText = subscription is null
            ? string.Empty
            : SubscriptionDisplay.FormatPrice(subscription.MonthlyPrice, subscription.Currency);
        HasError = false;
        ErrorMessage = string.Empty;
        Password = string.Empty;
    }

    /// <summary>
    /// Turning RememberCredentials off clears the store, so earlier saved credentials stop
    /// prefilling the form.
    /// </summary>
    private async Task PersistCredentialsAsync()
    {
        if (RememberCredentials)
        {
            await _loginCredentialsStore.SaveAsync(Username, Password, remember: true);
            return;
        }

        await _loginCredentialsStore.ClearAsync();
    }

    private static bool IsSubscriptionExpiredState(string? loginState)
    {
        // A null state matches neither constant and returns false.
        return loginState is LoginStates.TrialExpired or LoginStates.SubscriptionExpired;
    }

    private static Page? GetCurrentPage()
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }

        // Looks only at the first window; for a NavigationPage root it returns the top page so
        // PushAsync acts on the visible stack.
        var root = app.Windows.FirstOrDefault()?.Page;
        if (root is NavigationPage nav)
        {
            return nav.CurrentPage;
        }

        return root;
    }

    private static T GetService<T>() where T : class
    {
        // Throws InvalidOperationException when the app, handler or context is null;
        // GetRequiredService throws if T is not registered.
        return Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<T>()
            ?? throw new InvalidOperationException();
    }
}
