using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using HeadlessHost;
using Microsoft.Extensions.DependencyInjection;
using PosCloudApi;
using RestaurantPosMAUI.Models.Auth;
using User = PosCloudApi.User;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

/// <summary>
/// The real app, as MauiProgram.CreateMauiApp() joins it, started by the headless host on a
/// temporary app data folder, with the cloud stand-in in-process and appconfig.local.json pointing
/// the app at it (and the waiters' API at a free port on 127.0.0.1).
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    private readonly TestEnv _env;
    private readonly bool _ownsEnvAndCloud;

    private TestApp(TestEnv env, CloudApiServer cloud, HostApp host, int localPosPort, bool ownsEnvAndCloud)
    {
        _env = env;
        _ownsEnvAndCloud = ownsEnvAndCloud;
        Cloud = cloud;
        Host = host;
        LocalPosPort = localPosPort;
    }

    public CloudApiServer Cloud { get; }
    public HostApp Host { get; }
    public App App => (App)Host.App;
    public IServiceProvider Services => Host.Services;
    public string AppData => _env.AppData;
    public int LocalPosPort { get; }
    public List<string> Toasts => PlatformHost.Toasts;
    public List<string> Launched => PlatformHost.Launched;
    public List<string> Dialogs => PlatformHost.Dialogs;

    /// <summary>
    /// Starts the app. With the caller's env and cloud (both or neither), a second start keeps the
    /// app data folder and the cloud's data, as a restart would; cloudUrl points the app elsewhere.
    /// </summary>
    public static async Task<TestApp> StartAsync(bool cloudSync = true, CloudApiServer? cloud = null, TestEnv? env = null, string? cloudUrl = null)
    {
        var owns = env is null;
        env ??= new TestEnv();
        cloud ??= await CloudApiServer.StartAsync();
        var localPosPort = FreePort();
        File.WriteAllText(Path.Combine(env.AppData, "appconfig.local.json"), JsonSerializer.Serialize(new
        {
            AuthApiBaseUrl = cloudUrl ?? cloud.BaseUrl,
            AuthApiHostIp = "127.0.0.1",
            LocalPosApiBaseUrl = $"http://127.0.0.1:{localPosPort}",
            CloudSyncEnabled = cloudSync,
        }));
        var host = HostApp.Start(MauiProgram.CreateMauiApp());
        var app = new TestApp(env, cloud, host, localPosPort, owns);
        await app.WaitUntilAsync(() => host.App.Windows.Count > 0);
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The page a user sees in the given window (the first window when none is given).</summary>
    public Page? Visible(Window? window = null) => HostApp.VisiblePage(window ?? App.Windows[0]);

    public Window? PosWindow => App.Windows.FirstOrDefault(w => w.Page is AppShell);

    public AppShell? Shell => PosWindow?.Page as AppShell;

    /// <summary>Queues answers for the next dialogs (bool for alerts, string for prompts and action sheets).</summary>
    public void Answer(params object?[] answers)
    {
        foreach (var answer in answers)
            PlatformHost.Answers.Enqueue(answer);
    }

    /// <summary>
    /// A paid company (or a user of the given role in it) signs in on this device through the
    /// app's sign-in flow: login, one-time code with the device remembered, then the flow's own
    /// session entry, which opens the POS window.
    /// </summary>
    public async Task<AppShell> SignInAsync(string role = "ADMIN")
    {
        var email = $"user{Guid.NewGuid():N}@bar.test"[..24];
        var company = Cloud.Data.CreateAccount("Bar Uno", "Ana", email, "clave-segura");
        Cloud.SetActive(company.Id);
        var username = email;
        if (role != "ADMIN")
        {
            var admin = Cloud.Data.Users.Last(u => u.CompanyId == company.Id);
            username = $"{role.ToLowerInvariant()}{company.Id}";
            Cloud.Data.Users.Add(new User
            {
                Id = 100_000 + company.Id, CompanyId = company.Id, BranchId = admin.BranchId, Username = username,
                Name = "Empleado Uno", Role = role, Password = "clave-segura", EmailVerified = true,
            });
        }
        var auth = Get<IAuthApiClient>();
        var device = Get<IDeviceIdService>();
        var request = new LoginRequest
        {
            Username = username,
            Password = "clave-segura",
            DeviceId = await device.GetDeviceIdAsync(),
            DeviceName = device.GetDeviceName(),
            Platform = device.GetPlatform(),
        };
        var (_, login, message) = await auth.LoginAsync(request);
        var data = login ?? throw new InvalidOperationException(message);
        if (data.OtpChallenge is { } challenge)
        {
            (_, data, message) = await auth.VerifyOtpAsync(new VerifyOtpRequest
            {
                ChallengeToken = challenge.ChallengeToken,
                Code = Cloud.Codes[^1].Code,
                DeviceId = request.DeviceId,
                DeviceName = request.DeviceName,
                Platform = request.Platform,
                RememberDevice = true,
            });
        }

        var loginPage = Visible(App.Windows[0])!;
        await Get<IAuthFlowCoordinator>().HandleLoginResponseAsync(loginPage, data ?? throw new InvalidOperationException(message));
        await WaitUntilAsync(() => Shell != null);
        return Shell!;
    }

    /// <summary>Navigates the POS window's shell and returns the page shown.</summary>
    public async Task<TPage> GoToAsync<TPage>(string route) where TPage : Page
    {
        await Shell!.GoToAsync(route);
        return (TPage)Shell.CurrentPage;
    }

    public static T Find<T>(Element root, Func<T, bool>? match = null) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().First(e => match?.Invoke(e) ?? true);

    /// <summary>Taps the button with this text once it is enabled, and waits for its command to finish.</summary>
    public async Task TapAsync(Element root, string text)
    {
        var button = Find<Button>(root, b => b.Text == text);
        await WaitUntilAsync(() => button.IsEnabled);
        button.SendClicked();
        if (button.Command is IAsyncRelayCommand command)
        {
            await WaitUntilAsync(() => !command.IsRunning);
            // The command's end is announced after it stops running; the button settles once
            // that has reached it, before the test goes on.
            await Task.WhenAny(WaitUntilAsync(() => button.IsEnabled, 1000));
        }
    }

    /// <summary>A list's row for an item, as the list would realise it.</summary>
    public static View Row(CollectionView list, object item)
    {
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = item;
        row.Parent = list;
        return row;
    }

    /// <summary>A GET on the waiters' API, retried while it is still starting.</summary>
    public async Task<HttpResponseMessage> LocalPosGetAsync(string path)
    {
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await http.GetAsync($"http://127.0.0.1:{LocalPosPort}{path}");
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The app did not reach the expected state.");
            await Task.Delay(20);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // A POS window starts the waiters' API; the test ends only once that start has finished.
        if (PosWindow != null)
            await LocalPosGetAsync("/api/health");
        await Get<RestaurantPosMAUI.Services.LocalPos.ILocalPosHostService>().StopAsync(default);
        if (!_ownsEnvAndCloud)
            return;
        await Cloud.DisposeAsync();
        _env.Dispose();
    }
}
