using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Most calls return a Success flag with a Message text; check Success before reading Data or ChallengeToken.
/// </summary>
public interface IAuthApiClient
{
    Task<(bool Success, LoginResponseData? Data, string Message)> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task<(bool Success, RegisterResponseData? Data, string Message)> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default);
    Task<(bool Success, LoginResponseData? Data, string Message)> VerifyOtpAsync(VerifyOtpRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the challenge token of a pending one-time code; the new challenge token comes back,
    /// or null when the server sends none.
    /// </summary>
    Task<(bool Success, string? ChallengeToken, string Message)> ResendOtpAsync(string challengeToken, CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> TrustDeviceAsync(TrustDeviceRequest request, CancellationToken cancellationToken = default);
    Task<(bool Success, RegisterResponseData? Data, string Message)> ForgotPasswordAsync(ForgotPasswordRequest request, CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default);
    Task<(bool Success, SubscriptionStatusResponse? Data, string Message)> GetSubscriptionStatusAsync(CancellationToken cancellationToken = default);
    Task<(bool Success, CheckoutResponseData? Data, string Message)> StartCheckoutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Listing devices takes a device id, unlike the other account-level queries.
    /// </summary>
    Task<(bool Success, IReadOnlyList<TrustedDeviceInfo>? Data, string Message)> GetDevicesAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<(bool Success, string Message)> RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// EndSessionAsync and LogoutAsync return no result, so a caller cannot tell whether they
    /// succeeded.
    /// </summary>
    Task EndSessionAsync(string sessionId, string reason = SessionEndReasons.AppClosed, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
