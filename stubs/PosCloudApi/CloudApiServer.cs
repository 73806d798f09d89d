// Stand-in for the cloud API server that the app signs in to and syncs with: the HTTPS host and
// its routes. The rules live in CloudData; every answer is the {success, message, errors, data}
// envelope that the app's API clients read.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PosCloudApi;

public sealed class CloudApiServer : IAsyncDisposable
{
    /// <summary>Where make-cert.sh puts the certificate; POS_CLOUD_API_CERT overrides it.</summary>
    public const string DefaultCertPath = "/usr/local/share/ca-certificates/posapi-localhost.crt";
    /// <summary>Where make-cert.sh puts the key; POS_CLOUD_API_KEY overrides it.</summary>
    public const string DefaultKeyPath = "/etc/ssl/private/posapi-localhost.key";

    private readonly WebApplication _app;

    private CloudApiServer(WebApplication app, CloudData data, int port)
    {
        _app = app;
        Data = data;
        Port = port;
    }

    public int Port { get; }

    /// <summary>https://localhost:port, the name the certificate is made for.</summary>
    public string BaseUrl => $"https://localhost:{Port}";

    /// <summary>All the stand-in's data, for tests to read.</summary>
    public CloudData Data { get; }

    /// <summary>Every one-time code made so far, oldest first, as printed to the console.</summary>
    public IReadOnlyList<PrintedCode> Codes => Data.Codes;

    /// <summary>The release that the update check reports as the latest.</summary>
    public AppRelease LatestRelease
    {
        get => Data.LatestRelease;
        set => Data.LatestRelease = value;
    }

    /// <summary>Marks a company's subscription paid (ACTIVE). Only tests call this.</summary>
    public void SetActive(int companyId) => Data.SetActive(companyId);

    /// <summary>Serves HTTPS on 127.0.0.1; port 0 picks a free port.</summary>
    public static async Task<CloudApiServer> StartAsync(int port = 0)
    {
        var certPath = Environment.GetEnvironmentVariable("POS_CLOUD_API_CERT") ?? DefaultCertPath;
        var keyPath = Environment.GetEnvironmentVariable("POS_CLOUD_API_KEY") ?? DefaultKeyPath;
        var certificate = X509Certificate2.CreateFromPemFile(certPath, keyPath);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));

        var app = builder.Build();
        var data = new CloudData();
        Map(app, data);
        await app.StartAsync();

        var actualPort = new Uri(app.Urls.First()).Port;
        return new CloudApiServer(app, data, actualPort);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static void Map(WebApplication app, CloudData data)
    {
        app.MapPost("/api/auth/login", (LoginBody body) => Send(data.Login(body)));
        app.MapPost("/api/auth/register", (RegisterBody body) => Send(data.Register(body)));
        app.MapPost("/api/auth/verify-otp", (VerifyOtpBody body) => Send(data.VerifyOtp(body)));
        app.MapPost("/api/auth/send-otp", (ChallengeBody body) => Send(data.ResendOtp(body)));
        app.MapPost("/api/auth/forgot-password", (ForgotPasswordBody body) => Send(data.ForgotPassword(body)));
        app.MapPost("/api/auth/reset-password", (ResetPasswordBody body) => Send(data.ResetPassword(body)));
        app.MapGet("/api/app/latest-version", (HttpRequest request) => Send(data.LatestVersion(Origin(request))));

        app.MapPost("/api/auth/trust-device", (HttpRequest r, TrustDeviceBody body) => Send(data.WithSession(Token(r), s => data.TrustDevice(s, body))));
        app.MapGet("/api/subscription/status", (HttpRequest r) => Send(data.WithSession(Token(r), data.SubscriptionStatus)));
        app.MapPost("/api/subscription/checkout", (HttpRequest r) => Send(data.WithSession(Token(r), s => data.Checkout(s, Origin(r)))));
        app.MapGet("/api/devices", (HttpRequest r, string? currentDeviceId) => Send(data.WithSession(Token(r), s => data.ListDevices(s, currentDeviceId))));
        app.MapPost("/api/auth/revoke-device", (HttpRequest r, DeviceBody body) => Send(data.WithSession(Token(r), s => data.RevokeDevice(s, body))));
        app.MapPost("/api/auth/end-session", (HttpRequest r, EndSessionBody body) => Send(data.WithSession(Token(r), s => data.EndSession(s, body))));
        app.MapPost("/api/auth/logout", (HttpRequest r, EndSessionBody body) => Send(data.WithSession(Token(r), s => data.EndSession(s, body))));

        app.MapGet("/api/branches", (HttpRequest r) => Send(data.WithSession(Token(r), data.ListBranches)));
        app.MapPost("/api/branches", (HttpRequest r, BranchBody body) => Send(data.WithSession(Token(r), s => data.SaveBranch(s, null, body))));
        app.MapPut("/api/branches/{id:int}", (HttpRequest r, int id, BranchBody body) => Send(data.WithSession(Token(r), s => data.SaveBranch(s, id, body))));
        app.MapGet("/api/users", (HttpRequest r) => Send(data.WithSession(Token(r), data.ListUsers)));
        app.MapPost("/api/users", (HttpRequest r, UserBody body) => Send(data.WithSession(Token(r), s => data.SaveUser(s, null, body))));
        app.MapPut("/api/users/{id:int}", (HttpRequest r, int id, UserBody body) => Send(data.WithSession(Token(r), s => data.SaveUser(s, id, body))));
        app.MapPost("/api/cash-register/open", (HttpRequest r, CashOpenBody body) => Send(data.WithSession(Token(r), s => data.OpenCashRegister(s, body))));
        app.MapPost("/api/cash-register/close", (HttpRequest r, CashCloseBody body) => Send(data.WithSession(Token(r), s => data.CloseCashRegister(s, body))));
    }

    private static IResult Send(Reply reply) =>
        Results.Json(
            new { success = reply.Success, message = reply.Message, errors = reply.Errors ?? new List<string>(), data = reply.Data },
            statusCode: reply.Status);

    private static string Token(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
    }

    private static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
