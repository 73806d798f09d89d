/*
 * View model for the trust-device step. The user's choice, which defaults to true, is passed
 * together with the current page to the auth flow coordinator, which carries the flow on from that
 * page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class TrustDeviceViewModel : ObservableObject
{
    private readonly IAuthFlowCoordinator _coordinator;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _trustDevice = true;

    public TrustDeviceViewModel(IAuthFlowCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        // IsBusy stops a double tap from starting a second call while one is still running. The
        // finally block clears it even if the coordinator throws.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            var page = GetCurrentPage();
            if (page is not null)
            {
                await _coordinator.TrustDeviceAsync(page, TrustDevice);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With a NavigationPage root, returns the visible page on top of its stack; otherwise returns
    /// the first window's root page. Returns null when there is no window, in which case
    /// ContinueAsync does nothing.
    /// </summary>
    private static Page? GetCurrentPage()
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window?.Page is NavigationPage nav)
        {
            return nav.CurrentPage;
        }

        return Application.Current?.Windows.FirstOrDefault()?.Page;
    }
}
