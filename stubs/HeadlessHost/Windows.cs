// Stand-in for MAUI's platform layer: the application and window handlers. There is no screen,
// so a handler's platform element is a plain object; the handlers hold the MauiContext, open and
// close windows when the app asks, and answer the app's dialogs through keyed services.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace HeadlessHost;

public sealed class HostApp
{
    private HostApp(Application app, MauiContext context)
    {
        App = app;
        Context = context;
    }

    public Application App { get; }

    public MauiContext Context { get; }

    /// <summary>The app's services, as the platform hands them to handlers.</summary>
    public IServiceProvider Services => Context.Services;

    /// <summary>Builds the application from the MauiApp, attaches the host's handlers and opens its first window.</summary>
    public static HostApp Start(MauiApp mauiApp)
    {
        var context = new MauiContext(new DialogServices(mauiApp.Services));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        app.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page page)
                page.IsPlatformEnabled = true;
        };
        app.PageAppearing += (_, page) => PlatformHost.Log?.WriteLine($"[page] {page.GetType().Name}");
        var handler = new HostApplicationHandler();
        handler.SetMauiContext(context);
        app.Handler = handler;
        handler.Open(null);
        return new HostApp(app, context);
    }

    /// <summary>The page a user sees in the window: the top of its modal or navigation stack, or the shell's page.</summary>
    public static Page? VisiblePage(Window window) =>
        window.Navigation.ModalStack.LastOrDefault() ?? window.Page switch
        {
            Shell shell => shell.CurrentPage,
            NavigationPage nav => nav.CurrentPage,
            var page => page,
        };
}

internal sealed class HostApplicationHandler : ApplicationHandler
{
    private static readonly CommandMapper<IApplication, ApplicationHandler> Commands = new(CommandMapper)
    {
        [nameof(IApplication.OpenWindow)] = (h, _, args) => ((HostApplicationHandler)h).Open(args as OpenWindowRequest),
        [nameof(IApplication.CloseWindow)] = (_, _, args) => Close(args as IWindow),
    };

    private static readonly MethodInfo SubscribeAlerts = typeof(Window)
        .GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.PropertyType
        .GetMethod("Subscribe")!;

    public HostApplicationHandler() : base(null, Commands)
    {
    }

    protected override object CreatePlatformElement() => new();

    public void Open(OpenWindowRequest? request)
    {
        var activation = request?.State is { } state ? new ActivationState(MauiContext!, state) : new ActivationState(MauiContext!);
        var window = (Window)VirtualView.CreateWindow(activation);
        var handler = new HostWindowHandler();
        handler.SetMauiContext(MauiContext!);
        window.Handler = handler;
        SubscribeAlerts.Invoke(typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window), null);
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Window.Page))
                return;
            PlatformHost.Log?.WriteLine($"[window] {window.Title}: {window.Page?.GetType().Name}");
            ShowShellContent(window.Page as Shell);
        };
        ShowShellContent(window.Page as Shell);
        IWindow platformWindow = window;
        platformWindow.Created();
        platformWindow.Activated();
        PlatformHost.Log?.WriteLine($"[window] opened {window.Title}: {window.Page?.GetType().Name}");
    }

    /// <summary>A shell's renderer builds the page of the content it shows; here the host does, whenever the shell changes.</summary>
    private static void ShowShellContent(Shell? shell)
    {
        if (shell is null)
            return;
        shell.PropertyChanged += (_, _) => Realize();
        Realize();

        void Realize()
        {
            if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
        }
    }

    private static void Close(IWindow? window)
    {
        if (window is not Window { Parent: not null } w)
            return;
        window.Destroying();
        PlatformHost.Log?.WriteLine($"[window] closed {w.Title}");
    }
}

internal sealed class HostWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The app's services plus the keyed services through which MAUI lets a host answer dialogs.</summary>
internal sealed class DialogServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    private const string Alert = "Microsoft.Maui.Controls.DisplayAlert";
    private const string Prompt = "Microsoft.Maui.Controls.DisplayPrompt";
    private const string ActionSheet = "Microsoft.Maui.Controls.DisplayActionSheet";

    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        Alert => new Func<Page, AlertArguments, Task<bool>>((_, a) =>
            Task.Run(() => Answer($"[alert] {a.Title}: {a.Message} [{a.Accept}/{a.Cancel}]") is true)),
        Prompt => new Func<Page, PromptArguments, Task<string>>((_, a) =>
            Task.Run(() => (Answer($"[prompt] {a.Title}: {a.Message}") as string)!)),
        ActionSheet => new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
            Task.Run(() => (Answer($"[actions] {a.Title}: {string.Join(" | ", a.Buttons)} [{a.Cancel}]") as string)!)),
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");

    private static object? Answer(string dialog)
    {
        PlatformHost.Log?.WriteLine(dialog);
        lock (PlatformHost.Dialogs) PlatformHost.Dialogs.Add(dialog);
        if (PlatformHost.Answers.TryDequeue(out var answer))
            return answer;
        // A typed answer: "s"/"y" accepts an alert, other text is the prompt's or action sheet's answer.
        var typed = PlatformHost.ReadAnswer?.Invoke()?.Trim();
        return typed?.ToLowerInvariant() is "s" or "y" or "si" or "sí" or "yes" ? true : typed;
    }
}
