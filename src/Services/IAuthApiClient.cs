using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Most calls return an Ok flag with an Error text; check Ok before reading Data or ExpiresAt.
/// </summary>
public interface IAuthApiClient
{
    Task<(bool Ok, LoginResponseData Data, string Error)> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, RegisterResponseData Data, string Error)> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, LoginResponseData Data, string Error)> VerifyOtpAsync(VerifyOtpRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the challenge token of a pending one-time code; ExpiresAt comes back as text, not a
    /// date.
    /// </summary>
    Task<(bool Ok, string ExpiresAt, string Error)> ResendOtpAsync(string challengeToken, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Error)> TrustDeviceAsync(TrustDeviceRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, RegisterResponseData Data, string Error)> ForgotPasswordAsync(ForgotPasswordRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Error)> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default);
    Task<(bool Ok, SubscriptionStatusResponse Data, string Error)> GetSubscriptionStatusAsync(CancellationToken cancellationToken = default);
    Task<(bool Ok, CheckoutResponseData Data, string Error)> StartCheckoutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Listing devices takes a device id, unlike the other account-level queries.
    /// </summary>
    Task<(bool Ok, IReadOnlyList<TrustedDeviceInfo> Data, string Error)> GetDevicesAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<(bool Ok, string Error)> RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// EndSessionAsync and LogoutAsync return no result, so a caller cannot tell whether they
    /// succeeded.
    /// </summary>
    Task EndSessionAsync(string sessionId, string reason = SessionEndReasons.AppClosed, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
