/*
 * Loads network settings synchronously but saves them asynchronously.
 */
using RestaurantPosMAUI.Models.Settings;
using Microsoft.Maui.Storage;

namespace RestaurantPosMAUI.Services;

public interface INetworkSettingsStore
{
    NetworkSettings Load();
    Task SaveAsync(NetworkSettings settings);
}
