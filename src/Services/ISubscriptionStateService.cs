/*
 * Tracks the current subscription, whether the POS can be used and the trial banner text;
 * RefreshAsync, ApplyFromLogin and Clear update it, with a Changed event for listeners.
 */
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public interface ISubscriptionStateService
{
    SubscriptionInfo? Current { get; }
    bool CanUsePos { get; }
    string TrialBannerText { get; }
    event Action? Changed;

    Task RefreshAsync(CancellationToken cancellationToken = default);
    void ApplyFromLogin(SubscriptionInfo? info, bool authenticated);
    void Clear();
}
