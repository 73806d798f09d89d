using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// The subscription state the POS is gated on, from the login answer or the status call. Changed
/// is raised on every update, on whichever thread made it.
/// </summary>
public sealed class SubscriptionStateService : ISubscriptionStateService
{
    private readonly IAuthApiClient _authApiClient;

    public SubscriptionStateService(IAuthApiClient authApiClient)
    {
        _authApiClient = authApiClient;
    }

    public SubscriptionInfo? Current { get; private set; }

    public bool CanUsePos { get; private set; }

    public string TrialBannerText => SubscriptionDisplay.BuildTrialBanner(Current) ?? string.Empty;

    public event Action? Changed;

    /// <summary>
    /// A failed status call keeps the last known state.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var (success, data, _) = await _authApiClient.GetSubscriptionStatusAsync(cancellationToken);
        if (success && data is not null)
        {
            ApplyFromLogin(data.Subscription, data.CanUsePos);
        }
    }

    /// <summary>
    /// The POS may be used when the server allows it and the subscription, if one came, is active
    /// or in a running trial. With no subscription details the server's flag decides alone.
    /// </summary>
    public void ApplyFromLogin(SubscriptionInfo? info, bool authenticated)
    {
        Current = info;
        CanUsePos = authenticated
            && (info is null
                || info.Status == SubscriptionStatuses.Active
                || (info.Status == SubscriptionStatuses.Trial && info.TrialActive));
        Changed?.Invoke();
    }

    public void Clear()
    {
        Current = null;
        CanUsePos = false;
        Changed?.Invoke();
    }
}
