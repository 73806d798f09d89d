/*
 * Shell that blocks navigation without a session and limits admin flyout items by role. The
 * constructor registers three detail routes and subscribes to navigation, session and load events.
 * Role visibility is applied on load and again on each session change, marshalled to the main
 * thread. Navigating while unauthenticated is cancelled and starts a logout unless one is already
 * running; PrepareForClose detaches the handlers.
 */
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI;

public partial class AppShell : Shell
{
    /// <summary>
    /// Its SessionChanged subscription keeps this shell referenced until PrepareForClose removes
    /// it.
    /// </summary>
    private readonly ISessionService _sessionService;

    public AppShell(ISessionService sessionService)
    {
        _sessionService = sessionService;
        InitializeComponent();

        // Siempre arranca cerrado; también vía código por si el XAML no aplica bien.
        FlyoutIsPresented = false;
        FlyoutIcon = null;
        SetNavBarIsVisible(this, false);
        SetBackButtonBehavior(this, new BackButtonBehavior { IsVisible = false });
        Routing.RegisterRoute(nameof(ProfilePage), typeof(ProfilePage));
        Routing.RegisterRoute(nameof(CheckoutPage), typeof(CheckoutPage));
        Routing.RegisterRoute(nameof(CashCloseHistoryPage), typeof(CashCloseHistoryPage));

        Navigating += OnShellNavigating;
        _sessionService.SessionChanged += OnSessionChanged;
        Loaded += OnShellLoaded;
    }

    private void OnShellLoaded(object? sender, EventArgs e)
        => ApplyRoleVisibility();

    private void OnSessionChanged()
        => MainThread.BeginInvokeOnMainThread(ApplyRoleVisibility);

    private void OnShellNavigating(object? sender, ShellNavigatingEventArgs e)
    {
        // Durante logout ignoramos navegaciones secundarias para no intentar
        // GoToAsync("//AuthShell") mientras ya estamos navegando.
        if (Application.Current is App app && app.IsLogoutInProgress)
            return;

        // Authenticated users navigate freely; only the logged-out case is blocked.
        if (_sessionService.IsAuthenticated())
            return;

        // Cancel now and queue the logout on the main thread so it runs after this event; the flag
        // is checked again there since another logout may have started meanwhile.
        e.Cancel();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Application.Current is App app && !app.IsLogoutInProgress)
                await app.LogoutAsync();
        });
    }

    private void ApplyRoleVisibility()
    {
        // Non-admins get all five items hidden.
        var isAdmin = _sessionService.IsAdmin();

        ProductsFlyoutItem.IsVisible = isAdmin;
        CategoriesFlyoutItem.IsVisible = isAdmin;

        // El resto del panel de administración queda exclusivo del Admin.
        CashFlyoutItem.IsVisible = isAdmin;
        BranchesFlyoutItem.IsVisible = isAdmin;
        UsersFlyoutItem.IsVisible = isAdmin;
    }

    public void ToggleFlyout()
    {
        FlyoutIsPresented = !FlyoutIsPresented;
    }

    private async void OnProfileClicked(object? sender, EventArgs e)
    {
        FlyoutIsPresented = false;
        await GoToAsync("//ProfilePage");
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        FlyoutIsPresented = false;

        if (Application.Current is App app)
            await app.LogoutAsync();
    }

    /// <summary>
    /// Without removing these handlers, a discarded shell would keep reacting to session changes
    /// through the session service.
    /// </summary>
    public void PrepareForClose()
    {
        FlyoutIsPresented = false;
        Navigating -= OnShellNavigating;
        Loaded -= OnShellLoaded;
        _sessionService.SessionChanged -= OnSessionChanged;
    }
}
