/*
 * Plain data classes for sign-in, one-time-code, registration, subscription, branch and user
 * payloads, plus constant strings for roles, subscription statuses, login states and session-end
 * reasons. LoginResponseData gathers the token, user, company and optional subscription or code
 * challenge from one sign-in reply. AuthSession keeps the token, user and company and checks their
 * expiry. SubscriptionDisplay and the RoleDisplay properties turn codes and numbers into the
 * Spanish text shown to users.
 */
using System.Text.Json;

namespace RestaurantPosMAUI.Models.Auth;

/// <summary>
/// User and Company start as empty objects, so they are non-null unless a null is assigned.
/// Subscription and OtpChallenge start as null and can stay that way.
/// </summary>
public sealed class LoginResponseData
{
    public bool Authenticated { get; set; }
    public string LoginState { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public AuthUser User { get; set; } = new();
    public AuthCompany Company { get; set; } = new();
    public SubscriptionInfo? Subscription { get; set; }
    public OtpChallenge? OtpChallenge { get; set; }

    public bool RequiresTrustDevicePrompt { get; set; }
}

public sealed class OtpChallenge
{
    public string ChallengeToken { get; set; } = string.Empty;
    public string MaskedEmail { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class RegisterResponseData
{
    public string ChallengeToken { get; set; } = string.Empty;
    public string MaskedEmail { get; set; } = string.Empty;
}

public sealed class SubscriptionInfo
{
    public string Status { get; set; } = string.Empty;
    public bool TrialActive { get; set; }
    public int DaysRemaining { get; set; }
    public DateTime? TrialEndsAtUtc { get; set; }
    public DateTime? SubscriptionEndsAtUtc { get; set; }
    public decimal MonthlyPrice { get; set; }
    public string Currency { get; set; } = "ARS";
    public string ContactPhone { get; set; } = string.Empty;
    public string WhatsAppUrl { get; set; } = string.Empty;
}

public sealed class SubscriptionStatusResponse
{
    public bool CanUsePos { get; set; }
    public SubscriptionInfo Subscription { get; set; } = new();
}

public sealed class CheckoutResponseData
{
    public string CheckoutUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class TrustedDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public DateTime LastUsedAtUtc { get; set; }
    public bool IsCurrent { get; set; }
    public bool Active { get; set; }

    public string LastUsedDisplay
    {
        get
        {
            // ToLocalTime moves the stored time into the local zone before it is compared with
            // today's local date.
            var local = LastUsedAtUtc.ToLocalTime();
            // This shows "Hoy" for any time earlier today, and a date for anything else. In the
            // format, the slash is replaced by the current culture's date separator.
            return local.Date == DateTime.Today
                ? "Hoy"
                : local.ToString("dd/MM/yyyy");
        }
    }
}

public sealed class AuthUser
{
    public int Id { get; set; }
    public int? BranchId { get; set; }
    public AuthBranch? Branch { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// The comparison is case-sensitive against the UserRoles constants. Any other value, including
    /// "admin" in lowercase, is returned unchanged.
    /// </summary>
    public string RoleDisplay =>
        Role switch
        {
            UserRoles.Admin => "Administrador",
            UserRoles.Cajero => "Cajero",
            UserRoles.Mozo => "Mozo",
            _ => Role
        };
    /// <summary>
    /// These checks are exact string comparisons, so a role in different casing makes both false.
    /// </summary>
    public bool IsMozo => Role == UserRoles.Mozo;
    public bool IsAdmin => Role == UserRoles.Admin;
}

public sealed class AuthBranch
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsMain { get; set; }
    public bool Active { get; set; }
}

public sealed class CreateBranchRequest
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsMain { get; set; }
}

public sealed class UpdateBranchRequest
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsMain { get; set; }
    /// <summary>
    /// A new update request defaults to an active user unless Active is cleared.
    /// </summary>
    public bool Active { get; set; } = true;
}

public sealed class CompanyUser
{
    public int Id { get; set; }
    public int? BranchId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string? BranchName { get; set; }
    public bool Active { get; set; }
    public string RoleDisplay =>
        Role switch
        {
            UserRoles.Admin => "Administrador",
            UserRoles.Cajero => "Cajero",
            UserRoles.Mozo => "Mozo",
            _ => Role
        };
}

public sealed class CreateCompanyUserRequest
{
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// A new user defaults to the Mozo role when no role is chosen.
    /// </summary>
    public string Role { get; set; } = UserRoles.Mozo;
    public int BranchId { get; set; }
}

public sealed class UpdateCompanyUserRequest
{
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = UserRoles.Mozo;
    public int BranchId { get; set; }
    /// <summary>
    /// Password can be null, unlike the create request, where it defaults to an empty string.
    /// </summary>
    public string? Password { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class AuthCompany
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Logo { get; set; }
}

public sealed class AuthSession
{
    public string Token { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public AuthUser User { get; set; } = new();
    public AuthCompany Company { get; set; } = new();

    /// <summary>
    /// A session needs a non-blank token and must still have more than one minute left. At 11:59:45
    /// UTC, an expiry of 12:00:30 fails, because 12:00:45 is later. A default ExpiresAtUtc also
    /// fails.
    /// </summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Token) && ExpiresAtUtc > DateTime.UtcNow.AddMinutes(1);
}

public static class SubscriptionDisplay
{
    /// <summary>
    /// ARS prices are rounded to whole units and shown with a "$ " prefix. Other currencies get two
    /// decimals and the currency code after the number. The group separators come from the current
    /// culture.
    /// </summary>
    public static string FormatPrice(decimal price, string currency) =>
        currency == "ARS"
            ? $"$ {price:N0} / mes"
            : $"{price:N2} {currency} / mes";

    public static string? BuildTrialBanner(SubscriptionInfo? info)
    {
        // A banner is returned only when the status is TRIAL and TrialActive is true. Every other
        // case returns null, so the caller shows nothing.
        if (info is null || info.Status != SubscriptionStatuses.Trial || !info.TrialActive)
            return null;

        // The arms are tested in order. Zero or negative days reads as "ends today", 1 as
        // "tomorrow", and 2 to 5 give a day count. For example, 4 gives "termina en 4 días", and 7
        // gives "te quedan 7 días".
        return info.DaysRemaining switch
        {
            <= 0 => "Tu período de prueba termina hoy.",
            1 => "Tu período de prueba termina mañana.",
            2 => "Tu período de prueba termina en 2 días.",
            <= 5 => $"Tu período de prueba termina en {info.DaysRemaining} días.",
            _ => $"Prueba gratuita — te quedan {info.DaysRemaining} días."
        };
    }
}

/// <summary>
/// Role codes are uppercase strings. The RoleDisplay, IsMozo and IsAdmin properties compare against
/// them exactly.
/// </summary>
public static class UserRoles
{
    public const string Admin = "ADMIN";
    public const string Cajero = "CAJERO";
    public const string Mozo = "MOZO";
}

public static class SubscriptionStatuses
{
    public const string Trial = "TRIAL";
    public const string Active = "ACTIVE";
    public const string Expired = "EXPIRED";
    public const string Suspended = "SUSPENDED";
}

/// <summary>
/// These are the values that LoginResponseData.LoginState is meant to hold. Some are in English and
/// some in Spanish, and each is compared as exact text.
/// </summary>
public static class LoginStates
{
    public const string SubscriptionActive = "SUBSCRIPTION_ACTIVE";
    public const string TrialActive = "TRIAL_ACTIVE";
    public const string TrialExpired = "TRIAL_EXPIRED";
    public const string SubscriptionExpired = "SUBSCRIPTION_EXPIRED";
    public const string OtpRequired = "OTP_REQUIRED";
    public const string EmailNotVerified = "EMAIL_NO_VERIFICADO";
    public const string AccountSuspended = "ACCOUNT_SUSPENDED";
    public const string InvalidCredentials = "CREDENCIALES_INVALIDAS";
    public const string PasswordResetReady = "PASSWORD_RESET_READY";
}

/// <summary>
/// These are codes naming why a session ended.
/// </summary>
public static class SessionEndReasons
{
    public const string Logout = "LOGOUT";
    public const string AppClosed = "APP_CLOSED";
}
