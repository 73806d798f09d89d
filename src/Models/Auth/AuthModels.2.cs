namespace RestaurantPosMAUI.Models.Auth;

/// <summary>
/// Role codes are plain strings; compare against these constants.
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
/// Outcome codes for sign-in steps. Some values are not English words, so match on these constants,
/// never on hand-typed text.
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
/// Reasons for ending a session; AppClosed is the default reason in EndSessionAsync.
/// </summary>
public static class SessionEndReasons
{
    public const string Logout = "LOGOUT";
    public const string AppClosed = "APP_CLOSED";
}
