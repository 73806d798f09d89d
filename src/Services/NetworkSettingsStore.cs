/*
 * Reads and writes the network settings: whether the local POS API is used, its base URL, and
 * cloud sync. Load starts from the model's defaults, overlays the packaged appconfig.json and then
 * the editable copy in app data. Each file changes only the keys it holds with valid values. Save
 * writes only to the app data copy and keeps any other keys already in it. Both paths normalise
 * the URL the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public sealed class NetworkSettingsStore : INetworkSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string LocalConfigPath =>
        Path.Combine(FileSystem.AppDataDirectory, "appconfig.local.json");

    public NetworkSettings Load()
    {
        var settings = new NetworkSettings();

        // 1) Plantilla empaquetada (referencia)
        try
        {
            // The packaged file is opened synchronously by waiting on the async call, so Load
            // blocks until it is read.
            using var stream = FileSystem.OpenAppPackageFileAsync("appconfig.json").GetAwaiter().GetResult();
            // Any failure in the packaged file, including a missing file, is skipped and the
            // defaults stay.
            ApplyFromJson(stream, settings);
        }
        catch
        {
            // ignorar: seguimos con defaults
        }

        // 2) Copia editable en AppData (la que realmente se guarda aquí)
        if (File.Exists(LocalConfigPath))
        {
            try
            {
                using var stream = File.OpenRead(LocalConfigPath);
                // Values from the local file override those from the packaged one, key by key.
                ApplyFromJson(stream, settings);
            }
            catch
            {
                // ignorar errores de parsing
            }
        }

        // The URL is normalised after both layers, so an empty value from every source still
        // yields the fallback address.
        settings.LocalPosApiBaseUrl = NormalizeLocalUrl(settings.LocalPosApiBaseUrl);
        return settings;
    }

    public async Task SaveAsync(NetworkSettings settings)
    {
        // Conserva otras claves del JSON existente
        JsonObject root;
        if (File.Exists(LocalConfigPath))
        {
            var existing = await File.ReadAllTextAsync(LocalConfigPath);
            // Load ignores a file that can't be read as an object; saving then starts afresh.
            try
            {
                // Valid JSON whose root is not an object, such as an array, is also replaced with
                // a new object.
                root = JsonNode.Parse(existing) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                // Only parse errors are caught here; a read or write failure in this method
                // propagates to the caller.
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
        }

        // Just these three keys are overwritten; any other keys in the file are written back
        // unchanged.
        root["UseLocalPosApi"] = settings.UseLocalPosApi;
        root["LocalPosApiBaseUrl"] = NormalizeLocalUrl(settings.LocalPosApiBaseUrl);
        root["CloudSyncEnabled"] = settings.CloudSyncEnabled;

        var json = root.ToJsonString(JsonOptions);
        await File.WriteAllTextAsync(LocalConfigPath, json);
    }

    private static void ApplyFromJson(Stream stream, NetworkSettings settings)
    {
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        // Only JSON true or false is accepted; the string "true" or a number leaves the current
        // value.
        if (root.TryGetProperty("UseLocalPosApi", out var useLocalEl) &&
            useLocalEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            settings.UseLocalPosApi = useLocalEl.GetBoolean();
        }

        if (root.TryGetProperty("LocalPosApiBaseUrl", out var urlEl))
        {
            // GetString throws on a non-string value; Load's catch then skips the rest of that
            // file, so cloud sync from the same file is not applied.
            var url = urlEl.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(url))
            {
                // A blank URL in a file does not clear the value from an earlier layer.
                settings.LocalPosApiBaseUrl = url;
            }
        }

        if (root.TryGetProperty("CloudSyncEnabled", out var cloudEl) &&
            cloudEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            settings.CloudSyncEnabled = cloudEl.GetBoolean();
        }
    }

    private static string NormalizeLocalUrl(string? url)
    {
        var value = (url ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(value))
        {
            return "http://192.168.1.50:5050";
        }

        // Aceptar entradas tipo "192.168.1.50:5050" sin esquema HTTP.
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = "http://" + value;
        }

        return value;
    }
}
