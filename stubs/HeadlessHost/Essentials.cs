// Stand-in for the Essentials that MAUI's platform layer provides (WinUI on Windows), which this
// machine lacks. Preferences and SecureStorage are files in the app data folder, FileSystem serves
// the app's Raw assets, and Launcher/PhoneDialer print and record what they would open.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace HeadlessHost;

/// <summary>A JSON file of keys and values, for Preferences and SecureStorage.</summary>
internal sealed class JsonFileStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public JsonFileStore(string path) => _path = path;

    public JsonObject Read()
    {
        lock (_gate)
            return File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new() : new();
    }

    public void Update(Action<JsonObject> change)
    {
        lock (_gate)
        {
            var data = Read();
            change(data);
            File.WriteAllText(_path, data.ToJsonString());
        }
    }
}

internal sealed class FilePreferences(string folder) : IPreferences
{
    private readonly JsonFileStore _store = new(Path.Combine(folder, "preferences.json"));

    private static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}:{key}";

    public bool ContainsKey(string key, string? sharedName = null) => _store.Read().ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName = null) => _store.Update(d => d.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) => _store.Update(d =>
    {
        foreach (var k in d.Select(p => p.Key).Where(k => sharedName is null ? !k.Contains(':') : k.StartsWith(sharedName + ":")).ToList())
            d.Remove(k);
    });

    public void Set<T>(string key, T value, string? sharedName = null) =>
        _store.Update(d => d[Key(key, sharedName)] = value is null ? null : JsonSerializer.SerializeToNode(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var node = _store.Read()[Key(key, sharedName)];
        return node is null ? defaultValue : node.Deserialize<T>() ?? defaultValue;
    }
}

internal sealed class FileSecureStorage(string folder) : ISecureStorage
{
    /// <summary>
    /// Values are stored as plain JSON in securestorage.json in the app data folder, unlike MAUI's
    /// SecureStorage, which encrypts them with the platform's key store.
    /// </summary>
    private readonly JsonFileStore _store = new(Path.Combine(folder, "securestorage.json"));

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Read()[key]?.GetValue<string>());

    public Task SetAsync(string key, string value)
    {
        _store.Update(d => d[key] = value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = false;
        _store.Update(d => removed = d.Remove(key));
        return removed;
    }

    public void RemoveAll() => _store.Update(d => d.Clear());
}

internal sealed class HostFileSystem(string folder) : IFileSystem
{
    /// <summary>The app's Raw assets, copied to the output by the app's build.</summary>
    public static string RawAssets => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");

    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;

    public string AppDataDirectory => folder;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(RawAssets, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(RawAssets, filename)));
}

internal sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.restaurantpos.maui";
    public string Name => "RestaurantPosMAUI";
    public string VersionString => Version.ToString(3);
    public Version Version => typeof(RestaurantPosMAUI.Helpers.AppVersionInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);
    public string BuildString => Version.Revision < 0 ? "1" : Version.Revision.ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => PlatformHost.Record("settings", "app settings");
}

internal sealed class HostLauncher : ILauncher, IPhoneDialer
{
    public bool IsSupported => true;
    /// <summary>
    /// Every URI counts as openable, and each open call only records its target and returns true,
    /// unlike MAUI's Launcher, which hands the target to the system.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Record(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Record(request.File?.FullPath ?? "");
    public Task<bool> TryOpenAsync(Uri uri) => Record(uri.ToString());
    public void Open(string number) => _ = Record("tel:" + number);

    private static Task<bool> Record(string what)
    {
        PlatformHost.Record("open", what);
        return Task.FromResult(true);
    }
}

internal sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// The display is fixed at 1920 by 1080 at density 1, and MainDisplayInfoChanged is never
    /// raised, unlike MAUI, which reports the real screen.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = PlatformHost.Answers.TryDequeue(out var answer) ? answer as string : null;
        PlatformHost.Record("pick", path ?? "(cancelled)");
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(path));
    }

    /// <summary>
    /// Returns at most one file, the one PickAsync takes from PlatformHost.Answers; MAUI shows a
    /// picker for several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        new[] { await PickAsync(options) }.OfType<FileResult>();
}
