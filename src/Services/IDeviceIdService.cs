/*
 * Supplies the device identifier asynchronously and the device name and platform synchronously.
 */
namespace RestaurantPosMAUI.Services;

public interface IDeviceIdService
{
    Task<string> GetDeviceIdAsync();
    string GetDeviceName();
    string GetPlatform();
}
