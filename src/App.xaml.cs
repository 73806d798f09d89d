/*
 * Manages which top-level window is showing: login, subscription or the POS shell. At startup the
 * login window is returned at once, and a background step checks for a saved valid session and the
 * subscription status, then swaps login for the POS or subscription window. Windows opened through
 * AttachSessionHandlers report an app-closed session end to the auth API when destroyed.
 * LogoutAsync ends the session itself, stops the local POS host, clears stored state, closes every
 * window and reopens login. Two flags keep the session end from being sent twice and keep destroy
 * handlers quiet during logout.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.Services.LocalPos;

namespace RestaurantPosMAUI;

public partial class App : Application
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Set once a session end has been sent. EndActiveSessionAsync skips while it is true and only
    /// LogoutAsync resets it, so after an app-closed end no further end is sent until the next
    /// logout.
    /// </summary>
    private bool _sessionEndSent;
    /// <summary>
    /// Blocks a second logout from starting and tells OnWindowDestroying not to send its own
    /// session end while LogoutAsync is closing windows.
    /// </summary>
    private bool _logoutInProgress;

    /// <summary>
    /// True while logout is closing windows.
    /// </summary>
    internal bool IsLogoutInProgress => _logoutInProgress;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        // Forces the light theme whatever the system theme is.
        UserAppTheme = AppTheme.Light;
    }

    public IServiceProvider Services => _services;

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var loginWindow = CreateLoginWindow();

        // Fire-and-forget, so the login window shows immediately and the bootstrap may replace it
        // later.
        _ = BootstrapApplicationAsync(loginWindow);

        return loginWindow;
    }

    private async Task BootstrapApplicationAsync(Window initialWindow)
    {
        try
        {
            // Yields so that CreateWindow gets the login window back before the session lookup
            // runs.
            await Task.Yield();

            var sessionService = _services.GetRequiredService<ISessionService>();
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every window
            // change below goes through MainThread.
            var session = await sessionService.GetSessionAsync().ConfigureAwait(false);
            // With no saved session, or an invalid one, the login window simply stays.
            if (session == null || !session.IsValid())
                return;

            var subscriptionState = _services.GetRequiredService<ISubscriptionStateService>();
            subscriptionState.Clear();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var (success, data, _) = await _services
                .GetRequiredService<IAuthApiClient>()
                .GetSubscriptionStatusAsync(cts.Token)
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ApplySubscriptionState(success, data, subscriptionState);

                // If a POS window already exists when the check finishes, it is kept unless the
                // subscription forbids POS use.
                if (HasPosWindow())
                {
                    if (!subscriptionState.CanUsePos)
                        SwitchToSubscriptionWindow();
                    return;
                }

                // If the login window was closed in the meantime, nothing new is opened.
                if (!IsWindowOpen(initialWindow))
                    return;

                if (!subscriptionState.CanUsePos)
                {
                    OpenSubscriptionWindowAndCloseLogin(initialWindow);
                    return;
                }

                OpenPosWindowAndCloseLogin(initialWindow);
            });
        }
        catch (Exception)
        {
            // Keep login window on any error.
        }
    }

    private static void ApplySubscriptionState(
        bool success,
        SubscriptionStatusResponse? data,
        ISubscriptionStateService subscriptionState)
    {
        if (success && data != null)
        {
            subscriptionState.ApplyFromLogin(data.Subscription, data.CanUsePos);
            return;
        }

        // A failed call or empty response still marks the user as authenticated, with no
        // subscription data. The subscription state service decides CanUsePos from that.
        subscriptionState.ApplyFromLogin(null, authenticated: true);
    }

    private bool HasPosWindow() =>
        Windows.Any(w => w.Page is AppShell);

    private bool IsWindowOpen(Window window) =>
        Windows.Contains(window);

    private void SwitchToSubscriptionWindow()
    {
        // ToArray takes a snapshot because closing windows changes the Windows collection.
        foreach (var w in Windows.ToArray())
        {
            if (w.Page is AppShell)
            {
                // Detaching first means closing this POS window does not send an app-closed
                // session end.
                w.Destroying -= OnWindowDestroying;
                PrepareWindowForClose(w);
                CloseWindow(w);
            }
        }
        OpenWindow(AttachSessionHandlers(CreateSubscriptionWindow()));
    }

    public void OpenPosWindowAndCloseLogin(Window loginWindow)
    {
        // An existing POS window wins, and only the login window is closed, so repeated calls
        // never open a second POS window.
        if (HasPosWindow())
        {
            TryCloseWindow(loginWindow);
            return;
        }

        var posWindow = AttachSessionHandlers(CreatePosWindow());
        OpenWindow(posWindow);
        loginWindow.Destroying -= OnWindowDestroying;
        TryCloseWindow(loginWindow);

        // The local host starts only after the POS window is open. Its failures are swallowed in
        // StartLocalPosHostAsync.
        _ = StartLocalPosHostAsync();
    }

    private async Task StartLocalPosHostAsync()
    {
        try
        {
            var localPos = _services.GetRequiredService<ILocalPosHostService>();
            await localPos.StartAsync(default);
        }
        catch (Exception)
        {
            // Embedded server should never block POS startup.
        }
    }

    public void OpenSubscriptionWindowAndCloseLogin(Window loginWindow)
    {
        if (Windows.Any(w => w.Page is SubscriptionPage))
        {
            TryCloseWindow(loginWindow);
            return;
        }

        var subscriptionWindow = AttachSessionHandlers(CreateSubscriptionWindow());
        OpenWindow(subscriptionWindow);
        TryCloseWindow(loginWindow);
    }

    private void TryCloseWindow(Window? window)
    {
        if (window == null)
            return;

        // Only windows still in the Windows list are closed, so late or repeated calls do nothing.
        if (Windows.Contains(window))
            CloseWindow(window);
    }

    public async Task LogoutAsync()
    {
        // A second call during a running logout returns at once without waiting for it.
        if (_logoutInProgress)
            return;

        _logoutInProgress = true;

        try
        {
            // The session end is sent before the session is cleared, because EndActiveSessionAsync
            // reads the session id from the session service.
            await EndActiveSessionAsync(SessionEndReasons.Logout);

            try
            {
                var localPos = _services.GetRequiredService<ILocalPosHostService>();
                await localPos.StopAsync(default);
            }
            catch (Exception)
            {
                // Best-effort shutdown.
            }

            var sessionService = _services.GetRequiredService<ISessionService>();
            var subscriptionState = _services.GetRequiredService<ISubscriptionStateService>();
            await sessionService.ClearSessionAsync();
            subscriptionState.Clear();

            // Step 1 — close every open window.
            foreach (var w in Windows.ToArray())
            {
                PrepareWindowForClose(w);
                CloseWindow(w);
            }

            // Re-arms EndActiveSessionAsync so the next session can send its own end.
            _sessionEndSent = false;

            // Step 2 — open the login window.
            var loginWindow = CreateLoginWindow();
            OpenWindow(loginWindow);
        }
        finally
        {
            // The flag is cleared even if a step above throws; the exception still reaches the
            // caller.
            _logoutInProgress = false;
        }
    }

    private static void PrepareWindowForClose(Window window)
    {
        if (window.Page is AppShell shell)
        {
            shell.PrepareForClose();
        }
    }

    private Window AttachSessionHandlers(Window window)
    {
        window.Destroying += OnWindowDestroying;
        return window;
    }

    private async void OnWindowDestroying(object? sender, EventArgs e)
    {
        // Unsubscribing ensures each window reports its destruction at most once.
        if (sender is Window window)
            window.Destroying -= OnWindowDestroying;

        // When logout is in progress LogoutAsync already handles ending the session.
        if (_logoutInProgress)
            return;

        // As an event handler this is async void, so no caller awaits the network call.
        await EndActiveSessionAsync(SessionEndReasons.AppClosed);
    }

    private async Task EndActiveSessionAsync(string reason)
    {
        if (_sessionEndSent)
            return;

        var sessionService = _services.GetRequiredService<ISessionService>();
        var session = await sessionService.GetSessionAsync();
        // Without a session id nothing is sent and the flag stays false, so a later call can still
        // try.
        if (session == null || string.IsNullOrWhiteSpace(session.SessionId))
            return;

        // The flag is set before the network call, so overlapping callers such as several closing
        // windows send only one end. If the call fails, the flag stays set.
        _sessionEndSent = true;

        var client = _services.GetRequiredService<IAuthApiClient>();
        await client.EndSessionAsync(session.SessionId, reason, default);
    }

    private Window CreateLoginWindow()
    {
        var loginPage = _services.GetRequiredService<LoginPage>();
        var navPage = new NavigationPage(loginPage)
        {
            BarBackgroundColor = Colors.Transparent,
            BarTextColor = Colors.Transparent
        };
        // Hides the navigation bar; the transparent bar colours cover anything left visible.
        NavigationPage.SetHasNavigationBar(loginPage, false);

        // Equal minimum and maximum sizes pin the login window at one size.
        var window = new Window(navPage)
        {
            Title = "NormeRio SISTEMAS — Iniciar sesión",
            Width = WindowChrome.LoginWidth,
            Height = WindowChrome.LoginHeight,
            MinimumWidth = WindowChrome.LoginWidth,
            MinimumHeight = WindowChrome.LoginHeight,
            MaximumWidth = WindowChrome.LoginWidth,
            MaximumHeight = WindowChrome.LoginHeight
        };

        WindowChrome.CenterMauiWindow(window, WindowChrome.LoginWidth, WindowChrome.LoginHeight);
        WindowChrome.ApplyLoginStyle(window);

        return window;
    }

    private Window CreateSubscriptionWindow()
    {
        var window = new Window(_services.GetRequiredService<SubscriptionPage>())
        {
            Title = "NormeRio SISTEMAS — Suscripción",
            Width = 920,
            Height = 740,
            MinimumWidth = 920,
            MinimumHeight = 620
        };

        // Centred at its initial 920 by 740 size, though the user may shrink it to 620 tall.
        WindowChrome.CenterMauiWindow(window, 920, 740);
        WindowChrome.ApplyLoginStyle(window);
        return window;
    }

    private Window CreatePosWindow()
    {
        var shell = _services.GetRequiredService<AppShell>();
        // The shell is resolved from the service provider and opens with its flyout closed.
        shell.FlyoutIsPresented = false;

        var window = new Window(shell)
        {
            Title = "NormeRio SISTEMAS",
            Width = WindowChrome.PosWidth,
            Height = WindowChrome.PosHeight,
            MinimumWidth = 1024,
            MinimumHeight = 600
        };

        WindowChrome.CenterMauiWindow(window, WindowChrome.PosWidth, WindowChrome.PosHeight);
        WindowChrome.ApplyPosStyle(window);

        return window;
    }
}
