using RestaurantPosMAUI.Pages;

namespace RestaurantPosMAUI.Tests;

public class AppStartTests
{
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
        Assert.True((await app.LocalPosGetAsync("/api/health")).IsSuccessStatusCode);
    }
}
