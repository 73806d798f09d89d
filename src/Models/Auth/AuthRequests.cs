namespace RestaurantPosMAUI.Models.Auth;

/// <summary>
/// The cloud API's envelope: Success decides the outcome, not the HTTP status. Errors is never
/// null, so callers may read Errors.FirstOrDefault() directly.
/// </summary>
public sealed class ApiResponse<T>
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<string> Errors { get; set; } = new();
    public T? Data { get; set; }
}

public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
}

public sealed class RegisterRequest
{
    public string CompanyName { get; set; } = string.Empty;
    public string AdminName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}

/// <summary>
/// A password-reset code is verified with blank device fields and RememberDevice false.
/// </summary>
public sealed class VerifyOtpRequest
{
    public string ChallengeToken { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public bool RememberDevice { get; set; }
}

public sealed class SendOtpRequest
{
    public string ChallengeToken { get; set; } = string.Empty;
}

public sealed class TrustDeviceRequest
{
    public bool Trust { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
}

public sealed class ForgotPasswordRequest
{
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Code is sent blank once the reset code was already verified with the same challenge token.
/// </summary>
public sealed class ResetPasswordRequest
{
    public string ChallengeToken { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}

public sealed class RevokeDeviceRequest
{
    public string DeviceId { get; set; } = string.Empty;
}

public sealed class EndSessionRequest
{
    public string SessionId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// No fields: the server starts the checkout for the signed-in company, so it goes out as {}.
/// </summary>
public sealed class CheckoutRequest
{
}
