/*
 * Holds the current auth session with a SessionChanged event; sessions are read, saved and cleared
 * asynchronously, while the authentication and admin checks are synchronous.
 */
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

public interface ISessionService
{
    event Action? SessionChanged;
    AuthSession? CurrentSession { get; }

    Task<AuthSession?> GetSessionAsync();
    Task SaveSessionAsync(AuthSession session);
    Task ClearSessionAsync();

    bool IsAuthenticated();

    bool IsAdmin();
}
