/*
 * Exposes API base addresses and local and cloud flags as read-only properties, plus the whole
 * network settings object and a Reload call.
 */
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public interface IAppConfigurationService
{
    string AuthApiBaseUrl { get; }
    string AuthApiHostIp { get; }
    bool UseLocalPosApi { get; }
    string LocalPosApiBaseUrl { get; }
    bool CloudSyncEnabled { get; }
    string PosOperationsBaseUrl { get; }
    NetworkSettings GetNetworkSettings();
    void Reload();
}
