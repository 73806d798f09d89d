// Stand-in for the cloud API server: the request bodies it reads and the records it keeps.
namespace PosCloudApi;

public sealed record LoginBody(string? Username, string? Password, string? DeviceId, string? DeviceName, string? Platform);
public sealed record RegisterBody(string? CompanyName, string? AdminName, string? Email, string? Password, string? ConfirmPassword);
public sealed record VerifyOtpBody(string? ChallengeToken, string? Code, string? DeviceId, string? DeviceName, string? Platform, bool RememberDevice);
public sealed record ChallengeBody(string? ChallengeToken);
public sealed record ForgotPasswordBody(string? Email);
public sealed record ResetPasswordBody(string? ChallengeToken, string? Code, string? NewPassword, string? ConfirmPassword);
public sealed record TrustDeviceBody(bool Trust, string? DeviceId, string? DeviceName, string? Platform);
public sealed record DeviceBody(string? DeviceId);
public sealed record EndSessionBody(string? SessionId, string? Reason);
public sealed record BranchBody(string? Name, string? Address, string? Phone, bool IsMain, bool? Active);
public sealed record UserBody(string? Name, string? Username, string? Password, string? Role, int? BranchId, bool? Active);
public sealed record CashOpenBody(int? BranchId, string? OpenedByUser, DateTime? OpenedAt);
public sealed record CashTotals(
    decimal CashTotal, decimal TransferTotal, decimal CardTotal, decimal OtherTotal, decimal TotalSales,
    decimal ManualIncome, decimal ManualExpense, decimal Withdrawals, decimal ExpectedCash, int SalesCount, int PendingMovementCount);
public sealed record CashCloseBody(int? BranchId, string? ClosedByUser, DateTime? ClosedAt, decimal? CountedCash, CashTotals? Totals);

/// <summary>An answer: the HTTP status and the envelope's fields.</summary>
public sealed record Reply(int Status, bool Success, string? Message, object? Data = null, List<string>? Errors = null);

public sealed record PrintedCode(string Email, string Purpose, string Code);

public sealed record AppRelease(string Version, string DownloadUrl, bool Mandatory);

public sealed class Company
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Status { get; set; } = "EXPIRED";
    public DateTime? SubscriptionEndsAtUtc { get; set; }
}

public sealed class Branch
{
    public int Id { get; init; }
    public int CompanyId { get; init; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool IsMain { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class User
{
    public int Id { get; init; }
    public int CompanyId { get; init; }
    public int? BranchId { get; set; }
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "MOZO";
    public string Password { get; set; } = "";
    public bool Active { get; set; } = true;
    public bool EmailVerified { get; set; }
}

public sealed class Device
{
    public int UserId { get; init; }
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime LastUsedAtUtc { get; set; }
    public bool Trusted { get; set; }
}

public sealed class Session
{
    public string Token { get; init; } = "";
    public string SessionId { get; init; } = "";
    public int UserId { get; init; }
    public string DeviceId { get; init; } = "";
    public DateTime ExpiresAtUtc { get; init; }
    public string? EndReason { get; set; }
}

public sealed class Challenge
{
    public string Token { get; set; } = "";
    public int UserId { get; init; }
    public string Purpose { get; init; } = "";
    public string Code { get; set; } = "";
    public int Attempts { get; set; }
    public bool Verified { get; set; }
}

public sealed class CashRegister
{
    public int Id { get; init; }
    public int CompanyId { get; init; }
    public int BranchId { get; init; }
    public string OpenedByUser { get; init; } = "";
    public DateTime OpenedAtUtc { get; init; }
    public string? ClosedByUser { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public decimal? CountedCash { get; set; }
    public CashTotals? Totals { get; set; }
    public decimal? Difference { get; set; }
}
