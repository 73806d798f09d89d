/*
 * Drives page flow after login: the login response, session entry and the trust-device choice,
 * each taking the current page.
 */
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public interface IAuthFlowCoordinator
{
    Task HandleLoginResponseAsync(Page currentPage, LoginResponseData data);
    Task CompleteSessionEntryAsync(Page currentPage);
    Task TrustDeviceAsync(Page currentPage, bool trust);
}
