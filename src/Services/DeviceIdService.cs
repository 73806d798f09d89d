/*
 * Returns an identifier for this device that stays the same across launches, plus the machine name
 * and a platform label. The id is looked up in memory, then in secure storage, then in
 * preferences; only when all are empty is a new one made. Whichever source supplies it is copied
 * to the other store, so either can later restore it.
 */
namespace RestaurantPosMAUI.Services;

/// <summary>
/// Genera y persiste un identificador estable del dispositivo para el login y validación de dispositivo.
/// </summary>
public sealed class DeviceIdService : IDeviceIdService
{
    private const string StorageKey = "normerio_device_id";
    private const string PreferencesKey = "normerio_device_id";
    private string? _cachedId;

    /// <summary>
    /// The in-memory copy keeps later calls from touching storage again.
    /// </summary>
    public async Task<string> GetDeviceIdAsync()
    {
        if (!string.IsNullOrWhiteSpace(_cachedId))
        {
            return _cachedId;
        }

        string? secureId = await TryReadSecureStorageAsync();
        if (!string.IsNullOrWhiteSpace(secureId))
        {
            _cachedId = secureId;
            // The preferences copy is refreshed so the id survives if secure storage later becomes
            // unavailable.
            Preferences.Default.Set(PreferencesKey, secureId);
            return secureId;
        }

        var fromPreferences = Preferences.Default.Get(PreferencesKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(fromPreferences))
        {
            _cachedId = fromPreferences;
            // An id found only in preferences is written back to secure storage, and the write may
            // fail silently.
            await TryWriteSecureStorageAsync(fromPreferences);
            return fromPreferences;
        }

        // The N format gives 32 hex digits with no hyphens.
        var newId = Guid.NewGuid().ToString("N");
        _cachedId = newId;
        Preferences.Default.Set(PreferencesKey, newId);
        await TryWriteSecureStorageAsync(newId);
        return newId;
    }

    private static async Task<string?> TryReadSecureStorageAsync()
    {
        try
        {
            return await SecureStorage.Default.GetAsync(StorageKey);
        }
        catch
        {
            // Any read failure counts as no stored id, so lookup falls through to preferences.
            return null;
        }
    }

    private static async Task TryWriteSecureStorageAsync(string value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(StorageKey, value);
        }
        catch
        {
            // Ignorar fallos de SecureStorage en simulador/demo.
        }
    }

    public string GetDeviceName() => Environment.MachineName;

    /// <summary>
    /// The platform label is fixed and does not depend on the device.
    /// </summary>
    public string GetPlatform() => "Windows";
}
