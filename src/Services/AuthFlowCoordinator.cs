/*
 * Decides where the app goes after a login response: to OTP verification, to a trust-device
 * prompt, to the subscription window or to the POS window. HandleLoginResponseAsync saves the
 * session and applies the subscription state before any later step reads them.
 * CompleteSessionEntryAsync is the shared final step, also reached after the trust decision. Pages
 * and the shared flow context are resolved from the running app's service provider, not injected.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Models.Updates;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Coordina el cierre del login y apertura de POS/Suscripción según estado real del usuario.
/// </summary>
public sealed class AuthFlowCoordinator : IAuthFlowCoordinator
{
    private readonly ISessionService _sessionService;
    private readonly ISubscriptionStateService _subscriptionState;
    private readonly IAuthApiClient _authApiClient;
    private readonly IDeviceIdService _deviceIdService;
    private readonly IUpdateService _updateService;

    public AuthFlowCoordinator(
        ISessionService sessionService,
        ISubscriptionStateService subscriptionState,
        IAuthApiClient authApiClient,
        IDeviceIdService deviceIdService,
        IUpdateService updateService)
    {
        _sessionService = sessionService;
        _subscriptionState = subscriptionState;
        _authApiClient = authApiClient;
        _deviceIdService = deviceIdService;
        _updateService = updateService;
    }

    public async Task HandleLoginResponseAsync(Page currentPage, LoginResponseData data)
    {
        // The OTP branch needs both the state and a challenge object; a state without a challenge
        // falls through to the token check.
        if (data.LoginState == LoginStates.OtpRequired && data.OtpChallenge is not null)
        {
            // The context is filled before the OTP page is pushed so that the page can read the
            // challenge token and masked email.
            var context = GetRequiredService<AuthFlowContext>();
            context.ChallengeToken = data.OtpChallenge.ChallengeToken;
            context.MaskedEmail = data.OtpChallenge.MaskedEmail;
            context.Purpose = data.OtpChallenge.Purpose;
            context.Title = "Nuevo dispositivo detectado";
            context.Subtitle = data.OtpChallenge.Message;

            var otpPage = GetRequiredService<OtpPage>();
            await currentPage.Navigation.PushAsync(otpPage);
            return;
        }

        // A response that needs no OTP but carries no token ends here, with no session saved and
        // no navigation.
        if (string.IsNullOrWhiteSpace(data.Token))
        {
            return;
        }

        await _sessionService.SaveSessionAsync(new AuthSession
        {
            Token = data.Token,
            SessionId = data.SessionId,
            ExpiresAtUtc = data.ExpiresAtUtc,
            User = data.User,
            Company = data.Company
        });

        // Subscription state is applied after the session is saved, because
        // CompleteSessionEntryAsync reads CanUsePos from it.
        _subscriptionState.ApplyFromLogin(data.Subscription, data.Authenticated);

        // When the trust prompt is shown, entry is finished later by TrustDeviceAsync, not here.
        if (data.RequiresTrustDevicePrompt)
        {
            var trustPage = GetRequiredService<TrustDevicePage>();
            await currentPage.Navigation.PushAsync(trustPage);
            return;
        }

        await CompleteSessionEntryAsync(currentPage);
    }

    public async Task CompleteSessionEntryAsync(Page currentPage)
    {
        // A blocked subscription skips the update check and opens the subscription window instead
        // of the POS window.
        if (_subscriptionState.CanUsePos == false)
        {
            // If the current application is not an App, nothing opens and the login page stays.
            if (Application.Current is App app)
            {
                app.OpenSubscriptionWindowAndCloseLogin(currentPage.Window);
            }

            return;
        }

        var update = await _updateService.CheckAndPromptUpdateAsync(currentPage);
        // A started update or a cancelled prompt stops entry; any other result goes on to the POS
        // window.
        if (update == UpdatePromptResult.UpdateStarted || update == UpdatePromptResult.Cancelled)
        {
            return;
        }

        if (Application.Current is App posApp)
        {
            posApp.OpenPosWindowAndCloseLogin(currentPage.Window);
        }
    }

    /// <summary>
    /// Sends the user's trust decision with this device's id, name and platform, then finishes
    /// entry whatever the decision was. If the API call throws, the exception propagates and entry
    /// does not complete.
    /// </summary>
    public async Task TrustDeviceAsync(Page currentPage, bool trust)
    {
        var deviceId = await _deviceIdService.GetDeviceIdAsync();

        await _authApiClient.TrustDeviceAsync(new TrustDeviceRequest
        {
            Trust = trust,
            DeviceId = deviceId,
            DeviceName = _deviceIdService.GetDeviceName(),
            Platform = _deviceIdService.GetPlatform()
        });

        await CompleteSessionEntryAsync(currentPage);
    }

    /// <summary>
    /// Resolves from the current app's MAUI service container. A missing application, handler or
    /// context gives null and an InvalidOperationException naming the type; an unregistered type
    /// throws from GetRequiredService itself.
    /// </summary>
    private static T GetRequiredService<T>() where T : class
    {
        var service = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<T>();
        return service ?? throw new InvalidOperationException($"No se pudo resolver {typeof(T).Name}.");
    }
}
