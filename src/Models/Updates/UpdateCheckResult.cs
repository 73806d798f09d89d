namespace RestaurantPosMAUI.Models.Updates;

/// <summary>
/// Outcome of asking the cloud API for the latest version. Success is false when the server could
/// not be asked; Message then says why.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Success { get; set; }
    public bool UpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>
    /// A mandatory update cannot be skipped: declining it keeps the POS closed.
    /// </summary>
    public bool Mandatory { get; set; }
    public string Message { get; set; } = string.Empty;
}
