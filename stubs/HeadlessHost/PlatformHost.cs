// Stand-in for MAUI's platform layer: installs the dispatcher and the Essentials stand-ins, and
// records what the platform would show (toasts, dialogs, opened links). Essentials keeps its
// SetDefault/SetCurrent hooks internal, so they are set here by reflection, in one place.
using System.Collections.Concurrent;
using System.Reflection;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace HeadlessHost;

public static class PlatformHost
{
    private static readonly HostDispatcher Dispatcher = new();

    /// <summary>Texts of the toasts shown, in order.</summary>
    public static List<string> Toasts { get; } = new();

    /// <summary>What Launcher and PhoneDialer were asked to open, in order.</summary>
    public static List<string> Launched { get; } = new();

    /// <summary>Answers for the dialogs (bool for alerts, string for prompts and action sheets), taken in order.</summary>
    public static ConcurrentQueue<object?> Answers { get; } = new();

    /// <summary>Whether the app asked the platform to quit.</summary>
    public static bool QuitRequested { get; private set; }

    /// <summary>The dialogs shown, as the host printed them.</summary>
    public static List<string> Dialogs { get; } = new();

    /// <summary>Where an answer comes from when the queue is empty; the start program reads standard input.</summary>
    public static Func<string?>? ReadAnswer { get; set; }

    /// <summary>Where the host prints what the platform shows; the start program sets Console.Out.</summary>
    public static TextWriter? Log { get; set; }

    public static string AppDataDirectory { get; private set; } = "";

    /// <summary>The folder named by POS_APP_DATA, else a folder under the user's local data.</summary>
    public static string DefaultAppDataDirectory =>
        Environment.GetEnvironmentVariable("POS_APP_DATA") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPosMAUI");

    /// <summary>Installs the platform stand-ins with the given app data folder (again: a fresh folder).</summary>
    public static void Install(string? appDataDirectory = null)
    {
        AppDataDirectory = Directory.CreateDirectory(appDataDirectory ?? DefaultAppDataDirectory).FullName;
        lock (Toasts) Toasts.Clear();
        lock (Launched) Launched.Clear();
        lock (Dialogs) Dialogs.Clear();
        QuitRequested = false;
        Answers.Clear();

        DispatcherProvider.SetCurrent(Dispatcher);
        SetHook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(a => a()));
        SetHook(typeof(Preferences), "SetDefault", new FilePreferences(AppDataDirectory));
        SetHook(typeof(SecureStorage), "SetDefault", new FileSecureStorage(AppDataDirectory));
        SetHook(typeof(FileSystem), "SetCurrent", new HostFileSystem(AppDataDirectory));
        SetHook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        var launcher = new HostLauncher();
        SetHook(typeof(Launcher), "SetDefault", launcher);
        SetHook(typeof(PhoneDialer), "SetDefault", launcher);
        SetHook(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
        SetHook(typeof(FilePicker), "SetDefault", new HostFilePicker());
        ToastPresenter.Present = toast =>
        {
            lock (Toasts) Toasts.Add(toast.Text);
            Log?.WriteLine($"[toast] {toast.Text}");
        };
    }

    internal static void Record(string kind, string what)
    {
        if (kind is "open")
            lock (Launched) Launched.Add(what);
        QuitRequested |= kind is "quit";
        Log?.WriteLine($"[{kind}] {what}");
    }

    private static void SetHook(Type type, string method, params object?[] args)
    {
        var hook = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, method);
        hook.Invoke(null, args);
    }
}
