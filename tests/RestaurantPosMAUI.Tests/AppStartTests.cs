/*
 * Drives the real app through the test harness to check which window and page appear at start,
 * after sign-in, for each role, across restarts with a saved session, and after each way of ending
 * a session. Every test starts its own TestApp and disposes it with await using. Restarts share
 * one TestEnv and one CloudApiServer, so each later start sees what the earlier ones stored. The
 * flyout test walks each visible menu item and waits for the page type that FlyoutPages maps to
 * its title.
 */
using PosCloudApi;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

public class AppStartTests
{
    /// <summary>
    /// Maps each flyout title to its page type. Titles must match the menu items exactly, because
    /// the lookup uses Single and throws on a missing or repeated title.
    /// </summary>
    private static readonly (string Title, Type Page)[] FlyoutPages =
    {
        ("Inicio", typeof(MainPage)), ("Mesas", typeof(TablesPage)), ("Pedidos", typeof(OrdersPage)),
        ("Caja", typeof(CashierPage)), ("Productos", typeof(ManageMenuItemPage)), ("Categorías", typeof(ManageCategoryPage)),
        ("Sucursales", typeof(ManageBranchesPage)), ("Usuarios", typeof(ManageUsersPage)), ("Mi perfil", typeof(ProfilePage)),
    };

    [Fact]
    public async Task Start_opens_the_sign_in_window_with_the_login_page()
    {
        await using var app = await TestApp.StartAsync();

        var window = Assert.Single(app.App.Windows);
        Assert.IsType<LoginPage>(app.Visible(window));
    }

    [Fact]
    public async Task Admin_of_a_paid_company_signs_in_to_the_POS_window_with_the_home_page()
    {
        await using var app = await TestApp.StartAsync();

        var shell = await app.SignInAsync();

        var window = Assert.Single(app.App.Windows);
        Assert.Same(shell, window.Page);
        Assert.IsType<MainPage>(shell.CurrentPage);
        // Signing in also starts the local POS server, which must then answer its health endpoint.
        Assert.True((await app.LocalPosGetAsync("/api/health")).IsSuccessStatusCode);
    }

    [Theory]
    [InlineData("ADMIN", new[] { "Inicio", "Mesas", "Pedidos", "Caja", "Productos", "Categorías", "Sucursales", "Usuarios", "Mi perfil" })]
    [InlineData("MOZO", new[] { "Inicio", "Mesas", "Pedidos", "Mi perfil" })]
    public async Task Flyout_shows_the_items_of_the_role_and_each_opens_its_page(string role, string[] visible)
    {
        await using var app = await TestApp.StartAsync();
        var shell = await app.SignInAsync(role);

        var items = shell.Items.OfType<FlyoutItem>().ToList();
        Assert.Equal(visible, items.Where(i => i.IsVisible).Select(i => i.Title));
        foreach (var item in items.Where(i => i.IsVisible))
        {
            // Selection goes through the shell controller, as a user tap would. Navigation
            // finishes asynchronously, so the test waits for the page type instead of asserting at
            // once.
            await ((IShellController)shell).OnFlyoutItemSelectedAsync(item);
            await app.WaitUntilAsync(() => shell.CurrentPage?.GetType() == FlyoutPages.Single(p => p.Title == item.Title).Page);
        }

        // The footer's "Mi perfil" opens the profile, also when it is already shown.
        var footerProfile = ((Layout)shell.FlyoutFooter).OfType<Button>().Single(b => b.Text == "Mi perfil");
        // The second tap comes while the profile is already current and must still land on the
        // //ProfilePage route.
        for (var tap = 0; tap < 2; tap++)
        {
            ((IButtonController)footerProfile).SendClicked();
            await app.WaitUntilAsync(() => shell.CurrentPage is ProfilePage && shell.CurrentState.Location.OriginalString == "//ProfilePage");
        }
    }

    [Fact]
    public async Task Restart_with_the_saved_session_follows_the_subscription()
    {
        // The same env and cloud are passed to every start, so each restart finds the session that
        // the first sign-in saved.
        using var env = new TestEnv();
        await using var cloud = await CloudApiServer.StartAsync();
        await using (var first = await TestApp.StartAsync(cloud: cloud, env: env))
            await first.SignInAsync();

        // Paid: the POS window opens directly and the sign-in window closes.
        await using (var paid = await TestApp.StartAsync(cloud: cloud, env: env))
            await paid.WaitUntilAsync(() => paid.App.Windows.Count == 1 && paid.Shell != null);

        // Unpaid again: the subscription window opens instead.
        cloud.Data.Companies.Single().Status = "EXPIRED";
        await using (var unpaid = await TestApp.StartAsync(cloud: cloud, env: env))
            await unpaid.WaitUntilAsync(() => unpaid.App.Windows.Count == 1 && unpaid.App.Windows[0].Page is SubscriptionPage);

        // Cloud unreachable: the status call fails and the app's rule lets the saved session in.
        await using (var offline = await TestApp.StartAsync(cloud: cloud, env: env, cloudUrl: "https://localhost:1"))
            await offline.WaitUntilAsync(() => offline.App.Windows.Count == 1 && offline.Shell != null);
    }

    [Fact]
    public async Task Logout_from_the_footer_or_the_profile_and_closing_the_POS_window_end_the_session()
    {
        await using var app = await TestApp.StartAsync();

        // Signing in before each ending gives it a fresh session, whose end reason is then read
        // from the cloud's last entry.
        await app.SignInAsync();
        await app.App.LogoutAsync();
        AssertSignedOut(app, "LOGOUT");

        await app.SignInAsync();
        var profile = await app.GoToAsync<ProfilePage>("//ProfilePage");
        await ((ViewModels.ProfileViewModel)profile.BindingContext).LogoutCommand.ExecuteAsync(null);
        AssertSignedOut(app, "LOGOUT");

        await app.SignInAsync();
        app.App.CloseWindow(app.PosWindow!);
        // Closing the POS window ends the session asynchronously, so the test waits for the
        // APP_CLOSED reason rather than checking at once.
        await app.WaitUntilAsync(() => app.Cloud.Data.Sessions[^1].EndReason == "APP_CLOSED");
    }

    /// <summary>
    /// Signed out means all four checks hold together: the cloud recorded the reason, the local POS
    /// host stopped, a single window shows the login page, and the session service no longer
    /// reports authentication.
    /// </summary>
    private static void AssertSignedOut(TestApp app, string reason)
    {
        Assert.Equal(reason, app.Cloud.Data.Sessions[^1].EndReason);
        Assert.False(app.Get<RestaurantPosMAUI.Services.LocalPos.ILocalPosHostService>().IsRunning);
        Assert.IsType<LoginPage>(app.Visible(Assert.Single(app.App.Windows)));
        Assert.False(app.Get<ISessionService>().IsAuthenticated());
    }
}
