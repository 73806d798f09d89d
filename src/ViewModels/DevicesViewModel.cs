/*
 * Loads the trusted-device list for this device's id from the auth API and lets the user revoke
 * any entry, exposing busy state and an error message for binding. Revoking shows a toast with the
 * result and then reloads the list, so the view always reflects what the server reports.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class DevicesViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly IDeviceIdService _deviceIdService;

    [ObservableProperty]
    private List<TrustedDeviceInfo> _devices = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public DevicesViewModel(IAuthApiClient authApiClient, IDeviceIdService deviceIdService)
    {
        _authApiClient = authApiClient;
        _deviceIdService = deviceIdService;
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var currentId = await _deviceIdService.GetDeviceIdAsync();
            var (ok, list, error) = await _authApiClient.GetDevicesAsync(currentId);
            // A null list becomes an empty one, so the bound collection is never null even when
            // the request fails.
            Devices = list?.ToList() ?? new List<TrustedDeviceInfo>();
            StatusMessage = ok ? string.Empty : error;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevokeAsync(TrustedDeviceInfo device)
    {
        var (ok, message) = await _authApiClient.RevokeDeviceAsync(device.DeviceId);
        await Toast.Make(ok ? "Dispositivo revocado." : message).Show();

        // The list is reloaded whether or not the revoke succeeded.
        await LoadAsync();
    }
}
