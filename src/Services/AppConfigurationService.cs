/*
 * Resolves the endpoints the app talks to. The authentication API address and host IP come from
 * JSON config files, with built-in fallbacks. The local POS API choice and the cloud-sync flag
 * come from the network settings store. Reload fills every property and runs once in the
 * constructor, so values are ready as soon as the service exists; calling it again picks up
 * changed files or settings. PosOperationsBaseUrl then chooses between the local POS API and the
 * authentication API for POS calls.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Maui.Storage;
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public sealed class AppConfigurationService : IAppConfigurationService
{
    private const string DefaultApiUrl = "https://auth.posservice.example";
    private const string DefaultHostIp = "203.0.113.10";

    private readonly INetworkSettingsStore _networkSettingsStore;

    /// <summary>
    /// These initial values are overwritten by the Reload call in the constructor.
    /// </summary>
    public string AuthApiBaseUrl { get; private set; } = DefaultApiUrl;
    public string AuthApiHostIp { get; private set; } = DefaultHostIp;
    public string LocalPosApiBaseUrl { get; private set; } = "http://192.168.1.50:5050";
    public bool UseLocalPosApi { get; private set; }
    public bool CloudSyncEnabled { get; private set; }
    /// <summary>
    /// Falls back to the authentication API when the local flag is off or the local URL is blank,
    /// so a flag without an address never yields an empty base URL.
    /// </summary>
    public string PosOperationsBaseUrl => UseLocalPosApi && !string.IsNullOrWhiteSpace(LocalPosApiBaseUrl)
        ? LocalPosApiBaseUrl
        : AuthApiBaseUrl;

    public AppConfigurationService(INetworkSettingsStore networkSettingsStore)
    {
        _networkSettingsStore = networkSettingsStore;
        Reload();
    }

    /// <summary>
    /// Reads the store again on each call rather than returning the values cached by Reload.
    /// </summary>
    public NetworkSettings GetNetworkSettings() => _networkSettingsStore.Load();

    public void Reload()
    {
        (AuthApiBaseUrl, AuthApiHostIp) = LoadAuthConfig();
        var network = _networkSettingsStore.Load();
        UseLocalPosApi = network.UseLocalPosApi;
        LocalPosApiBaseUrl = network.LocalPosApiBaseUrl;
        CloudSyncEnabled = network.CloudSyncEnabled;
    }

    private static (string Url, string HostIp) LoadAuthConfig()
    {
        string? url = null;
        string? hostIp = null;

        // The packaged file is read first, then the app-data local file, and both write into the
        // same variables. A non-blank key in the local file overrides the packaged value, while a
        // missing or blank key keeps the earlier one.
        TryReadPackagedConfig(ref url, ref hostIp);
        TryReadFileConfig(Path.Combine(FileSystem.AppDataDirectory, "appconfig.local.json"), ref url, ref hostIp);

        // An http URL makes EnsureHttps throw InvalidOperationException, and that exception
        // escapes both Reload and the constructor.
        return (
            EnsureHttps(url ?? DefaultApiUrl),
            string.IsNullOrWhiteSpace(hostIp) ? DefaultHostIp : hostIp);
    }

    private static void TryReadPackagedConfig(ref string? url, ref string? hostIp)
    {
        try
        {
            // Blocks on the async package read. A missing file or invalid JSON is swallowed,
            // leaving url and hostIp unchanged.
            using var stream = FileSystem.OpenAppPackageFileAsync("appconfig.json").GetAwaiter().GetResult();
            ApplyAuthConfig(stream, ref url, ref hostIp);
        }
        catch
        {
        }
    }

    private static void TryReadFileConfig(string path, ref string? url, ref string? hostIp)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            using var stream = File.OpenRead(path);
            ApplyAuthConfig(stream, ref url, ref hostIp);
        }
        catch
        {
        }
    }

    private static void ApplyAuthConfig(Stream stream, ref string? url, ref string? hostIp)
    {
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        if (root.TryGetProperty("AuthApiBaseUrl", out var urlElement))
        {
            var value = urlElement.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                url = value;
            }
        }

        if (root.TryGetProperty("AuthApiHostIp", out var hostElement))
        {
            var value = hostElement.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                hostIp = value;
            }
        }
    }

    private static string EnsureHttps(string url)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("La URL de autenticación debe usar HTTPS.");
        }

        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "https://" + url.TrimStart('/');
        }

        return url.TrimEnd('/');
    }
}
