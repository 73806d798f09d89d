namespace RestaurantPosMAUI.Services;

/// <summary>
/// Persiste las credenciales de login en el dispositivo (SecureStorage; el usuario también en
/// Preferences, y la contraseña solo si SecureStorage falla).
/// Si está habilitado "Recordarme", las credenciales se guardan y se cargan
/// automáticamente en proximas aperturas de la app.
/// </summary>
public sealed class LoginCredentialsStore : ILoginCredentialsStore
{
    private const string RememberKey = "normerio_remember_login";
    private const string UsernameKey = "normerio_saved_username";
    private const string PasswordKey = "normerio_saved_password";
    private const string UsernamePrefKey = "normerio_saved_username_pref";
    private const string PasswordPrefKey = "normerio_saved_password_pref";

    /// <summary>
    /// With Remember off, returns empty strings and false without reading SecureStorage.
    /// </summary>
    public async Task<(string? Username, string? Password, bool Remember)> LoadAsync()
    {
        var remember = Preferences.Default.Get(RememberKey, false);
        if (!remember)
        {
            return (string.Empty, string.Empty, false);
        }

        try
        {
            // A null from SecureStorage falls back to the Preferences copy. An exception switches
            // to the Preferences-only branch.
            var username = await SecureStorage.Default.GetAsync(UsernameKey) ?? Preferences.Default.Get(UsernamePrefKey, string.Empty);
            var password = await SecureStorage.Default.GetAsync(PasswordKey) ?? Preferences.Default.Get(PasswordPrefKey, string.Empty);
            return (username, password, true);
        }
        catch
        {
            var username = Preferences.Default.Get(UsernamePrefKey, string.Empty);
            var password = Preferences.Default.Get(PasswordPrefKey, string.Empty);
            // In this branch Remember is reported only when a username was found.
            return (username, password, !string.IsNullOrEmpty(username));
        }
    }

    public async Task SaveAsync(string username, string password, bool remember)
    {
        // The flag is written before anything else, so it is updated even if a later step throws.
        Preferences.Default.Set(RememberKey, remember);

        if (!remember)
        {
            await ClearAsync();
            return;
        }

        var cleanUser = username.Trim();
        Preferences.Default.Set(UsernamePrefKey, cleanUser);
        // The previous Preferences password is removed first. It is written back only if
        // SecureStorage throws.
        Preferences.Default.Remove(PasswordPrefKey);

        try
        {
            await SecureStorage.Default.SetAsync(UsernameKey, cleanUser);
            await SecureStorage.Default.SetAsync(PasswordKey, password);
        }
        catch
        {
            // Si SecureStorage falla (ej. emulador), la contraseña queda solo en Preferences.
            Preferences.Default.Set(PasswordPrefKey, password);
        }
    }

    /// <summary>
    /// All removals run synchronously, so an already completed task is returned.
    /// </summary>
    public Task ClearAsync()
    {
        Preferences.Default.Set(RememberKey, false);
        Preferences.Default.Remove(UsernamePrefKey);
        Preferences.Default.Remove(PasswordPrefKey);
        SecureStorage.Default.Remove(UsernameKey);
        SecureStorage.Default.Remove(PasswordKey);
        return Task.CompletedTask;
    }
}
