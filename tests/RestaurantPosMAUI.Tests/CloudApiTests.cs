/*
 * Runs the app's cloud-facing services against an in-process CloudApiServer through CloudApp. The
 * tests check the messages and states returned for sign-in with one-time codes, error envelopes,
 * stored sessions, subscription state, branch and user management, cash register sync and update
 * checks. Each test creates a TestEnv before starting a CloudApp, and any second app in the same
 * test gets its own TestEnv. Server data, sent codes and the latest release are set or read
 * through app.Server to steer and check each step.
 */
using System.Net;
using System.Net.Sockets;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Models.Updates;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

public class CloudApiTests
{
    [Fact]
    public async Task Login_answers_wrong_password_unpaid_new_device_and_trusted_device()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();
        // A freshly created account is not paid yet. Its first correct login is refused as expired
        // until SetActive marks the company active.
        var company = app.Server.Data.CreateAccount("Bar Uno", "Ana", "ana@bar.test", "clave-segura");

        var wrong = await app.LoginAsync("ana@bar.test", "otra-clave");
        Assert.False(wrong.Success);
        Assert.Equal("Usuario o contraseña incorrectos.", wrong.Message);

        var unpaid = await app.LoginAsync("ana@bar.test", "clave-segura");
        Assert.False(unpaid.Success);
        Assert.Equal(LoginStates.SubscriptionExpired, unpaid.Data!.LoginState);
        Assert.Equal(SubscriptionStatuses.Expired, unpaid.Data.Subscription!.Status);
        Assert.Contains("no está paga", unpaid.Message);

        app.Server.SetActive(company.Id);
        var newDevice = await app.LoginAsync("ana@bar.test", "clave-segura");
        Assert.Equal(LoginStates.OtpRequired, newDevice.Data!.LoginState);
        // The challenge masks the email down to its first letter and the domain. No token is
        // issued until the code is verified.
        Assert.Equal("a***@bar.test", newDevice.Data.OtpChallenge!.MaskedEmail);
        Assert.Empty(newDevice.Data.Token);

        var challenge = newDevice.Data.OtpChallenge.ChallengeToken;
        // A wrong code leaves the challenge usable, so the real code still verifies afterwards.
        Assert.Equal("Código incorrecto.", (await app.VerifyAsync(challenge, "000000x")).Message);
        // Codes records each code the server sent; the last one belongs to this challenge.
        var verified = await app.VerifyAsync(challenge, app.Server.Codes[^1].Code);
        Assert.True(verified.Success);
        Assert.True(verified.Data!.Authenticated);
        Assert.False(verified.Data.RequiresTrustDevicePrompt);
        Assert.Equal(UserRoles.Admin, verified.Data.User.Role);

        // The verified device is now trusted, so the next login gets a token at once. No second
        // code is sent, which is why Codes holds a single entry.
        var trusted = await app.LoginAsync("ana@bar.test", "clave-segura");
        Assert.True(trusted.Success);
        Assert.NotEmpty(trusted.Data!.Token);
        Assert.Single(app.Server.Codes);
    }

    [Fact]
    public async Task Envelope_errors_come_from_message_first_error_429_and_empty_body()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();

        // Several fields are missing, and the message is the first error the server lists: the
        // business name.
        var invalid = await app.Auth.RegisterAsync(new RegisterRequest { Email = "sin-arroba" });
        Assert.Equal("El nombre del negocio es obligatorio.", invalid.Message);

        var registered = await app.Auth.RegisterAsync(new RegisterRequest
        {
            CompanyName = "Bar Dos", AdminName = "Beto", Email = "beto@bar.test", Password = "clave-segura", ConfirmPassword = "clave-segura",
        });
        Assert.True(registered.Success);
        var token = registered.Data!.ChallengeToken;
        // Three wrong codes use up the attempts. After that, even the correct code is answered
        // with the rate-limit message.
        for (var i = 0; i < 3; i++)
            Assert.Equal("Código incorrecto.", (await app.VerifyAsync(token, "x")).Message);
        var limited = await app.VerifyAsync(token, app.Server.Codes[^1].Code);
        Assert.Equal("Demasiados intentos. Esperá un momento e intentá nuevamente.", limited.Message);

        // Resending issues a new challenge token whose code verifies. The new company is unpaid,
        // so the login state is expired.
        var (resent, newToken, _) = await app.Auth.ResendOtpAsync(token);
        Assert.True(resent);
        var unpaid = await app.VerifyAsync(newToken!, app.Server.Codes[^1].Code);
        Assert.Equal(LoginStates.SubscriptionExpired, unpaid.Data!.LoginState);

        using var env2 = new TestEnv();
        // A base URL under a path the server does not serve returns an empty body. The client
        // turns it into the unavailable-server message.
        await using var misplaced = await CloudApp.StartAsync(app.Server.BaseUrl + "/nada");
        var empty = await misplaced.LoginAsync("beto@bar.test", "clave-segura");
        Assert.False(empty.Success);
        Assert.Contains("El servidor de autenticación no está disponible.", empty.Message);
    }

    [Fact]
    public async Task Session_is_saved_restored_by_a_new_service_and_cleared()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();
        var changes = 0;
        // SessionChanged fires on save and on clear. The two counted below are the save during
        // sign-in and the clear.
        app.Session.SessionChanged += () => changes++;
        var data = await app.SignInAdminAsync();

        // A new SessionService starts with nothing in memory and reads the stored session only
        // when GetSessionAsync is called.
        var restored = new SessionService();
        Assert.Null(restored.CurrentSession);
        Assert.Equal(data.Token, (await restored.GetSessionAsync())!.Token);
        Assert.True(restored.IsAuthenticated());
        Assert.True(restored.IsAdmin());
        Assert.Equal("Bar Uno", restored.CurrentSession!.Company.Name);

        await app.Session.ClearSessionAsync();
        Assert.Equal(2, changes);
        Assert.False(app.Session.IsAuthenticated());
        Assert.Null(await new SessionService().GetSessionAsync());

        // A session that expires within 30 seconds already counts as not authenticated.
        await app.Session.SaveSessionAsync(new AuthSession { Token = "t", ExpiresAtUtc = DateTime.UtcNow.AddSeconds(30) });
        Assert.False(app.Session.IsAuthenticated());
    }

    [Theory]
    [InlineData("TRIAL", true, 8, true, true, "Prueba gratuita — te quedan 8 días.")]
    [InlineData("TRIAL", true, 4, true, true, "Tu período de prueba termina en 4 días.")]
    [InlineData("TRIAL", true, 1, true, true, "Tu período de prueba termina mañana.")]
    [InlineData("TRIAL", true, -2, true, true, "Tu período de prueba termina hoy.")]
    [InlineData("TRIAL", false, 0, true, false, "")]
    [InlineData("ACTIVE", false, 20, true, true, "")]
    [InlineData("ACTIVE", false, 20, false, false, "")]
    [InlineData("EXPIRED", false, 0, true, false, "")]
    [InlineData("SUSPENDED", false, 0, true, false, "")]
    public void Subscription_state_gates_the_pos_and_words_the_trial_banner(
        string status, bool trialActive, int days, bool authenticated, bool canUsePos, string banner)
    {
        // No dependency is given, because ApplyFromLogin and Clear work on the state alone.
        var state = new SubscriptionStateService(null!);
        var changes = 0;
        state.Changed += () => changes++;

        // The rows cover the trial wording by days left. With 8 days it is worded as a free trial
        // with days remaining, with 4 as ending in 4 days, with 1 as tomorrow, and with -2 as
        // today. An inactive trial, EXPIRED, SUSPENDED or an unauthenticated user cannot use the
        // POS. Only an active trial shows a banner.
        state.ApplyFromLogin(new SubscriptionInfo { Status = status, TrialActive = trialActive, DaysRemaining = days }, authenticated);
        Assert.Equal(canUsePos, state.CanUsePos);
        Assert.Equal(banner, state.TrialBannerText);

        // Without subscription info, an authenticated login is let through.
        state.ApplyFromLogin(null, authenticated: true);
        Assert.True(state.CanUsePos);
        state.Clear();
        Assert.False(state.CanUsePos);
        Assert.Null(state.Current);
        // The three changes are the two applies and the clear.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task Subscription_refresh_takes_the_status_call_and_keeps_state_when_it_fails()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();

        // Before sign-in the status call fails. Refresh therefore keeps the state from
        // ApplyFromLogin: the POS is allowed and there are no subscription details.
        app.Subscription.ApplyFromLogin(null, authenticated: true);
        await app.Subscription.RefreshAsync();
        Assert.True(app.Subscription.CanUsePos);
        Assert.Null(app.Subscription.Current);

        await app.SignInAdminAsync();
        await app.Subscription.RefreshAsync();
        Assert.True(app.Subscription.CanUsePos);
        Assert.Equal(SubscriptionStatuses.Active, app.Subscription.Current!.Status);
    }

    [Fact]
    public async Task Branches_and_users_are_created_listed_updated_and_deactivated()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();
        // Without a signed-in session, the call comes back with the invalid-session message.
        Assert.Equal("Sesión inválida o vencida. Iniciá sesión nuevamente.", (await app.Pos.GetBranchesAsync()).Message);
        await app.SignInAdminAsync();

        var main = Assert.Single((await app.Pos.GetBranchesAsync()).Data);
        var created = await app.Pos.CreateBranchAsync(new CreateBranchRequest { Name = "Norte", Address = "Av. 1", Phone = "123" });
        Assert.Equal("Sucursal creada.", created.Message);
        Assert.Equal("El nombre de la sucursal es obligatorio.", (await app.Pos.CreateBranchAsync(new CreateBranchRequest())).Message);

        var user = await app.Pos.CreateUserAsync(new CreateCompanyUserRequest { Name = "Mora", Username = "mora", Password = "clave-mozo", BranchId = created.Data.Id });
        Assert.Equal("Empleado creado.", user.Message);
        // Usernames are compared without case, so "MORA" clashes with "mora".
        Assert.Equal("Ese usuario ya existe.", (await app.Pos.CreateUserAsync(new CreateCompanyUserRequest { Name = "Otra", Username = "MORA", Password = "clave-mozo", BranchId = main.Id })).Message);

        // One update moves the user to the main branch, makes them Cajero and deactivates them.
        // After that the user can no longer log in.
        var moved = await app.Pos.UpdateUserAsync(user.Data.Id, new UpdateCompanyUserRequest { Name = "Mora", Role = UserRoles.Cajero, BranchId = main.Id, Active = false });
        Assert.Equal("Empleado actualizado.", moved.Message);
        var listed = (await app.Pos.GetUsersAsync()).Data.Single(u => u.Username == "mora");
        Assert.Equal(("Cajero", "Casa central", false), (listed.RoleDisplay, listed.BranchName, listed.Active));
        Assert.Equal("El usuario está desactivado. Consultá con el administrador.", (await app.LoginAsync("mora", "clave-mozo")).Message);

        // Marking Norte as main takes the flag from Casa central, as the listing shows.
        // Deactivating Norte also makes it an invalid branch for new users.
        var closed = await app.Pos.UpdateBranchAsync(created.Data.Id, new UpdateBranchRequest { Name = "Norte", IsMain = true, Active = false });
        Assert.Equal("Sucursal actualizada.", closed.Message);
        var branches = (await app.Pos.GetBranchesAsync()).Data;
        Assert.Equal(new[] { ("Casa central", false, true), ("Norte", true, false) }, branches.Select(b => (b.Name, b.IsMain, b.Active)));
        Assert.Equal("Sucursal inválida.", (await app.Pos.CreateUserAsync(new CreateCompanyUserRequest { Name = "Leo", Username = "leo", Password = "clave-mozo", BranchId = created.Data.Id })).Message);
    }

    [Fact]
    public async Task Cash_register_sync_opens_once_closes_with_the_difference_and_stays_off_when_disabled()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();
        await app.SignInAdminAsync();

        Assert.Equal((true, "Caja abierta en la nube."), await app.Pos.OpenCashRegisterAsync());
        Assert.Equal((false, "Ya hay una caja abierta en esta sucursal."), await app.Pos.OpenCashRegisterAsync());
        // The difference is counted minus expected cash: 9500 - 10000 = -500.
        Assert.Equal((true, "Caja cerrada en la nube."), await app.Pos.CloseCashRegisterAsync(9500m, new CashRegisterTotalsPayload { ExpectedCash = 10000m }));
        Assert.Equal(-500m, Assert.Single(app.Server.Data.CashRegisters).Difference);

        using var env2 = new TestEnv();
        // With cloud sync off, opening is refused with the sync-disabled message.
        await using var offline = await CloudApp.StartAsync(cloudSync: false);
        Assert.Equal((false, "Sincronización con la nube desactivada."), await offline.Pos.OpenCashRegisterAsync());
    }

    [Fact]
    public async Task Update_check_finds_a_newer_version_none_when_same_and_fails_when_unreachable()
    {
        using var env = new TestEnv();
        await using var app = await CloudApp.StartAsync();

        // Version 99.0 is newer than the running version and is marked mandatory. The download URL
        // is built from the version.
        app.Server.LatestRelease = new("99.0", "", Mandatory: true);
        var newer = await app.Updates.CheckAsync();
        Assert.True(newer.Success && newer.UpdateAvailable && newer.Mandatory);
        Assert.EndsWith("/downloads/RestaurantPosMAUI-99.0.zip", newer.DownloadUrl);

        // A release matching AppVersionInfo.Current means no update, and the prompt reports
        // NoUpdate.
        app.Server.LatestRelease = new(AppVersionInfo.Current, "", Mandatory: false);
        Assert.False((await app.Updates.CheckAsync()).UpdateAvailable);
        Assert.Equal(UpdatePromptResult.NoUpdate, await app.Updates.CheckAndPromptUpdateAsync(new ContentPage()));

        // Binding to port 0 picks a free port. Stopping the listener leaves a port that nothing
        // answers on, so the update check fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var env2 = new TestEnv();
        await using var away = await CloudApp.StartAsync($"https://localhost:{closedPort}");
        var failed = await away.Updates.CheckAsync();
        Assert.False(failed.Success);
        Assert.Equal("No se pudo conectar con el servidor de actualizaciones.", failed.Message);
        Assert.Equal(UpdatePromptResult.Failed, await away.Updates.CheckAndPromptUpdateAsync(new ContentPage()));
    }
}
