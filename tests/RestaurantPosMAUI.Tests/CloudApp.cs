using System.Text.Json;
using Microsoft.Maui.Storage;
using PosCloudApi;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

/// <summary>
/// The app's cloud clients, wired as MauiProgram wires them (its handler and HttpClient), and an
/// in-process cloud stand-in that they reach only through appconfig.local.json in the app data
/// folder. Create it inside a TestEnv.
/// </summary>
public sealed class CloudApp : IAsyncDisposable
{
    /// <summary>
    /// The one client shared by Auth, Pos and Updates, with a 30 second timeout and the app's user
    /// agent.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Private, so a CloudApp only comes from StartAsync, after the local config file exists.
    /// </summary>
    private CloudApp(CloudApiServer server)
    {
        Server = server;
        // The handler on the next line reads AuthApiBaseUrl and AuthApiHostIp at once, so the
        // config file has to be written before this constructor runs.
        Config = new AppConfigurationService(new NetworkSettingsStore());
        // The handler gets the host name of the configured base URL plus the configured IP, and
        // rejects invalid certificates.
        var handler = AuthApiHttpHandlerFactory.Create(new Uri(Config.AuthApiBaseUrl).Host, Config.AuthApiHostIp, allowInvalidCertificates: false);
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RestaurantPosMAUI/1.0");
        // Session is a property initializer, which runs before the constructor body, so it is
        // already set when passed here.
        Auth = new AuthApiClient(_http, Config, Session);
        Pos = new PosApiClient(_http, Config, Session);
        Updates = new UpdateService(_http, Config);
        Subscription = new SubscriptionStateService(Auth);
    }

    public CloudApiServer Server { get; }
    public AppConfigurationService Config { get; }
    public SessionService Session { get; } = new();
    public DeviceIdService Device { get; } = new();
    public AuthApiClient Auth { get; }
    public PosApiClient Pos { get; }
    public UpdateService Updates { get; }
    public SubscriptionStateService Subscription { get; }

    /// <summary>baseUrl overrides the stand-in's address in appconfig.local.json.</summary>
    public static async Task<CloudApp> StartAsync(string? baseUrl = null, bool cloudSync = true)
    {
        // The server starts first so that its BaseUrl is known when the config file is written.
        var server = await CloudApiServer.StartAsync();
        // Overwrites any earlier local config; cloudSync is written as CloudSyncEnabled.
        File.WriteAllText(
            Path.Combine(FileSystem.AppDataDirectory, "appconfig.local.json"),
            JsonSerializer.Serialize(new { AuthApiBaseUrl = baseUrl ?? server.BaseUrl, AuthApiHostIp = "127.0.0.1", CloudSyncEnabled = cloudSync }));
        return new CloudApp(server);
    }

    /// <summary>
    /// Fills the device id, name and platform from DeviceIdService, so the tests pass only
    /// credentials.
    /// </summary>
    public async Task<(bool Success, LoginResponseData? Data, string Message)> LoginAsync(string username, string password) =>
        await Auth.LoginAsync(new LoginRequest
        {
            Username = username,
            Password = password,
            DeviceId = await Device.GetDeviceIdAsync(),
            DeviceName = Device.GetDeviceName(),
            Platform = Device.GetPlatform(),
        });

    /// <summary>
    /// rememberDevice defaults to true; the device fields come from the same DeviceIdService as
    /// LoginAsync.
    /// </summary>
    public async Task<(bool Success, LoginResponseData? Data, string Message)> VerifyAsync(string challengeToken, string code, bool rememberDevice = true) =>
        await Auth.VerifyOtpAsync(new VerifyOtpRequest
        {
            ChallengeToken = challengeToken,
            Code = code,
            DeviceId = await Device.GetDeviceIdAsync(),
            DeviceName = Device.GetDeviceName(),
            Platform = Device.GetPlatform(),
            RememberDevice = rememberDevice,
        });

    /// <summary>
    /// A paid company whose admin signs in on this device with the printed code, and the session
    /// saved as the sign-in flow saves it.
    /// </summary>
    public async Task<LoginResponseData> SignInAdminAsync(string email = "ana@bar.test", string password = "clave-segura")
    {
        var company = Server.Data.CreateAccount("Bar Uno", "Ana", email, password);
        Server.SetActive(company.Id);
        var login = await LoginAsync(email, password);
        // The login must come back with an OTP challenge, or the null-forgiving access throws; the
        // last code the server recorded is the one issued for this login.
        var (_, data, _) = await VerifyAsync(login.Data!.OtpChallenge!.ChallengeToken, Server.Codes[^1].Code);
        await Session.SaveSessionAsync(new AuthSession
        {
            Token = data!.Token,
            SessionId = data.SessionId,
            ExpiresAtUtc = data.ExpiresAtUtc,
            User = data.User,
            Company = data.Company,
        });
        return data;
    }

    public async ValueTask DisposeAsync()
    {
        // The client goes first, then the server it was talking to.
        _http.Dispose();
        await Server.DisposeAsync();
    }
}
