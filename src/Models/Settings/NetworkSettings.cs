namespace RestaurantPosMAUI.Models.Settings;

/// <summary>
/// Where POS operations go: the local POS API on the LAN or this machine, and whether cloud sync runs.
/// </summary>
public sealed class NetworkSettings
{
    public bool UseLocalPosApi { get; set; }
    public string LocalPosApiBaseUrl { get; set; } = "http://192.168.1.50:5050";
    public bool CloudSyncEnabled { get; set; }
}
