/*
 * Holds the mutable state that the authentication screens hand to each other: the OTP challenge
 * and its display text, the remember-device choice, a pending code and login, and a password-reset
 * verification flag.
 */
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public sealed class AuthFlowContext
{
    public string ChallengeToken { get; set; } = string.Empty;
    public string MaskedEmail { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public string Title { get; set; } = "Verificación";
    public string Subtitle { get; set; } = string.Empty;
    public bool RememberDevice { get; set; } = true;
    public string PendingOtpCode { get; set; } = string.Empty;
    public LoginResponseData? PendingLogin { get; set; }
    public bool PasswordResetOtpVerified { get; set; }
}
