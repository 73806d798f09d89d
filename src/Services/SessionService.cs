using System.Text.Json;
using RestaurantPosMAUI.Models.Auth;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Keeps the signed-in session across restarts in SecureStorage, as JSON under one key. The
/// session read or saved last is cached in CurrentSession for the synchronous readers.
/// </summary>
public sealed class SessionService : ISessionService
{
    private const string SessionKey = "normerio_auth_session";

    private bool _loaded;

    public event Action? SessionChanged;

    public AuthSession? CurrentSession { get; private set; }

    public async Task<AuthSession?> GetSessionAsync()
    {
        if (_loaded)
        {
            return CurrentSession;
        }

        try
        {
            var json = await SecureStorage.Default.GetAsync(SessionKey);
            CurrentSession = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<AuthSession>(json);
        }
        catch
        {
            // An unreadable or corrupt entry counts as no session: the user signs in again.
            CurrentSession = null;
        }

        _loaded = true;
        return CurrentSession;
    }

    public async Task SaveSessionAsync(AuthSession session)
    {
        CurrentSession = session;
        _loaded = true;

        try
        {
            await SecureStorage.Default.SetAsync(SessionKey, JsonSerializer.Serialize(session));
        }
        catch
        {
            // Without SecureStorage the session lasts until the app closes.
        }

        SessionChanged?.Invoke();
    }

    public Task ClearSessionAsync()
    {
        CurrentSession = null;
        _loaded = true;
        SecureStorage.Default.Remove(SessionKey);
        SessionChanged?.Invoke();
        return Task.CompletedTask;
    }

    public bool IsAuthenticated() => CurrentSession?.IsValid() == true;

    public bool IsAdmin() => CurrentSession?.User.IsAdmin == true;
}
