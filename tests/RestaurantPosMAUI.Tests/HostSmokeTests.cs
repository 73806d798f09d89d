/*
 * Checks inside a TestEnv that Preferences, SecureStorage, FileSystem and MainThread work, that
 * the app data folder is the environment's, and that a second TestEnv starts with empty
 * preferences.
 */
using Microsoft.Maui.Storage;

namespace RestaurantPosMAUI.Tests;

public class HostSmokeTests
{
    [Fact]
    public async Task Essentials_work_on_the_app_data_folder()
    {
        using var env = new TestEnv();
        Preferences.Default.Set("k", 5);
        Assert.Equal(5, Preferences.Default.Get("k", 0));
        await SecureStorage.Default.SetAsync("s", "v");
        Assert.Equal("v", await SecureStorage.Default.GetAsync("s"));
        Assert.Equal(env.AppData, FileSystem.AppDataDirectory);
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { });
        using var env2 = new TestEnv();
        Assert.Equal(0, Preferences.Default.Get("k", 0));
    }
}
