/*
 * Loads the subscription status from the auth API, writes it into the shared
 * ISubscriptionStateService and turns it into the status and price texts the page binds to.
 * Checkout opens the server's payment link in the browser. Refresh reloads the status and hands
 * the session to the flow coordinator only when the updated state allows the POS. A failed load
 * leaves the last texts and state in place and only shows the error.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

/// <summary>
/// The window a signed-in company sees while it may not use the POS: its status and price, the
/// checkout, and a refresh that enters the POS only once the server's status allows it.
/// </summary>
public partial class SubscriptionViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly ISubscriptionStateService _subscriptionState;
    private readonly IAuthFlowCoordinator _authFlowCoordinator;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _priceText = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    public SubscriptionViewModel(
        IAuthApiClient authApiClient,
        ISubscriptionStateService subscriptionState,
        IAuthFlowCoordinator authFlowCoordinator)
    {
        _authApiClient = authApiClient;
        _subscriptionState = subscriptionState;
        _authFlowCoordinator = authFlowCoordinator;
    }

    /// <summary>
    /// Asks the server for the status; the POS gate (CanUsePos) follows its answer.
    /// </summary>
    public async Task LoadAsync()
    {
        // There is no busy check here; RefreshAsync makes that check before calling in.
        IsBusy = true;
        try
        {
            var (success, data, message) = await _authApiClient.GetSubscriptionStatusAsync();
            if (!success || data is null)
            {
                ErrorMessage = message;
                HasError = true;
                return;
            }

            HasError = false;
            // Updating the shared state raises its Changed event, so other listeners see the new
            // gate before these texts change.
            _subscriptionState.ApplyFromLogin(data.Subscription, data.CanUsePos);
            // Any status not listed, unknown values included, reads as expired.
            StatusText = data.Subscription.Status switch
            {
                SubscriptionStatuses.Active => "Suscripción activa",
                SubscriptionStatuses.Trial => "Prueba gratuita",
                SubscriptionStatuses.Suspended => "Suscripción suspendida",
                _ => "Suscripción vencida"
            };
            PriceText = SubscriptionDisplay.FormatPrice(data.Subscription.MonthlyPrice, data.Subscription.Currency);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckoutAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var (success, data, message) = await _authApiClient.StartCheckoutAsync();
            // A success without a usable link counts as a failure.
            if (!success || string.IsNullOrWhiteSpace(data?.CheckoutUrl))
            {
                ErrorMessage = message;
                HasError = true;
                return;
            }

            HasError = false;
            await Launcher.Default.OpenAsync(data.CheckoutUrl);
            // The toast prefers the checkout's own message and falls back to the response message
            // when that one is blank.
            await Toast.Make(string.IsNullOrWhiteSpace(data.Message) ? message : data.Message).Show();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await LoadAsync();
        // LoadAsync reports a failed request through HasError, so the gate is checked only on
        // fresh data.
        if (HasError)
        {
            return;
        }

        // CanUsePos was just recomputed by ApplyFromLogin during LoadAsync.
        if (!_subscriptionState.CanUsePos)
        {
            ErrorMessage = "Tu suscripción todavía no está activa.";
            HasError = true;
            return;
        }

        // The coordinator runs the update check, then opens the POS and closes this window.
        var page = Application.Current?.Windows.FirstOrDefault(w => w.Page is SubscriptionPage)?.Page;
        // Without an open subscription window nothing more happens.
        if (page is not null)
        {
            await _authFlowCoordinator.CompleteSessionEntryAsync(page);
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (Application.Current is App app)
        {
            // Does nothing when the current application is not App.
            await app.LogoutAsync();
        }
    }
}
