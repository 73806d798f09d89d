/*
 * Walks the sign-in window's flows in a running test app wired to a cloud service the tests
 * control: login, registration, one-time codes, device trust, password reset, the subscription
 * gate, device listing and the contact links. Tests set up accounts, companies and devices
 * directly in the cloud's data, then drive the visible page's view model and read the next visible
 * page. Vm reads the binding context of whatever page is visible, so it must be called again after
 * each navigation. EnteredPosAsync is the shared finish line: the POS window exists and its home
 * page has loaded categories.
 */
using PosCloudApi;
using RestaurantPosMAUI.Controls;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using Device = PosCloudApi.Device;

namespace RestaurantPosMAUI.Tests;

/// <summary>The sign-in window's jobs, through the joined app and the cloud stand-in.</summary>
public class SignInTests
{
    /// <summary>
    /// One account's email and password, shared by every test that calls PaidAccount.
    /// </summary>
    private const string Email = "ana@bar.test";
    private const string Secret = "clave-segura";

    [Fact]
    public async Task Login_checks_fields_shows_server_errors_blocks_unpaid_asks_a_code_and_enters_when_trusted()
    {
        await using var app = await TestApp.StartAsync();
        // A new account starts unpaid, which the third login attempt below runs into.
        var company = app.Cloud.Data.CreateAccount("Bar Uno", "Ana", Email, Secret);
        var vm = Vm<LoginViewModel>(app);

        // Empty fields are caught locally, before any request.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Ingresá usuario y contraseña.", vm.ErrorMessage);

        await LoginAsync(vm, Email, "otra-clave");
        Assert.True(vm.HasError);
        Assert.Equal("Usuario o contraseña incorrectos.", vm.ErrorMessage);

        // Right credentials on an unpaid company stop at the subscription block with its price,
        // and no POS window opens.
        await LoginAsync(vm, Email, Secret);
        Assert.True(vm.IsSubscriptionBlocked);
        Assert.Contains("no está paga", vm.SubscriptionBlockMessage);
        Assert.Equal("$ 25.000 / mes", vm.SubscriptionPriceText);
        Assert.Null(app.PosWindow);

        // Once the company is active, an untrusted device is sent to the code page, which shows
        // the email masked.
        app.Cloud.SetActive(company.Id);
        await LoginAsync(vm, Email, Secret);
        Assert.IsType<OtpPage>(app.Visible());
        Assert.Equal("a***@bar.test", Vm<OtpViewModel>(app).MaskedEmail);

        // Back on the login page, the device is marked trusted in the cloud so the next login
        // skips the code.
        await Vm<OtpViewModel>(app).GoBackCommand.ExecuteAsync(null);
        await TrustThisDeviceAsync(app, company);
        await LoginAsync(vm, Email, Secret);
        await EnteredPosAsync(app);
        // Entering the POS leaves a single window, so the sign-in window is closed rather than
        // kept beside it.
        Assert.Single(app.App.Windows);
    }

    [Fact]
    public async Task Remembered_credentials_fill_the_next_login_page_and_unticked_they_are_cleared()
    {
        await using var app = await TestApp.StartAsync();
        // The device is trusted first so each login goes straight in without a code.
        await TrustThisDeviceAsync(app, PaidAccount(app));

        // The first pass remembers credentials and the second unticks it, which has to clear what
        // the first stored.
        foreach (var remember in new[] { true, false })
        {
            var vm = Vm<LoginViewModel>(app);
            vm.RememberCredentials = remember;
            await LoginAsync(vm, Email, Secret);
            await EnteredPosAsync(app);

            await app.App.LogoutAsync();
            var next = Assert.IsType<LoginPage>(app.Visible());
            var nextVm = (LoginViewModel)next.BindingContext;
            // The saved password is loaded asynchronously after the page appears, so the test
            // waits for it before reading the fields.
            if (remember)
                await app.WaitUntilAsync(() => nextVm.Password == Secret);
            Assert.Equal(remember ? Email : "", nextVm.Username);
            Assert.Equal(remember ? Secret : "", nextVm.Password);
            // The stored Remember flag follows the checkbox; the next assert also checks the plain
            // preferences key stays empty.
            Assert.Equal(remember, (await app.Get<ILoginCredentialsStore>().LoadAsync()).Remember);
            // The password is kept in secure storage, never in the plain preferences.
            Assert.Equal("", Preferences.Default.Get("normerio_saved_password_pref", ""));
        }
    }

    [Fact]
    public async Task Register_checks_the_fields_then_opens_the_code_page_for_its_email()
    {
        await using var app = await TestApp.StartAsync();
        app.Cloud.Data.CreateAccount("Bar Uno", "Ana", Email, Secret);
        // A purpose left over from a password reset; registering has to replace it with
        // "REGISTER".
        app.Get<AuthFlowContext>().Purpose = "PASSWORD_RESET"; // left by an earlier reset
        await Vm<LoginViewModel>(app).GoToRegisterCommand.ExecuteAsync(null);
        Assert.IsType<RegisterPage>(app.Visible());
        var vm = Vm<RegisterViewModel>(app);

        // Each row fills the same form with one fault and expects its message; the last row uses
        // the existing account's email to get the duplicate error from the server.
        foreach (var (email, password, confirm, error) in new[]
        {
            ("", Secret, Secret, "Completá todos los campos."),
            ("beto-bar.test", Secret, Secret, "Ingresá un correo válido."),
            ("beto@bar.test", "corta", "corta", "La contraseña debe tener al menos 8 caracteres."),
            ("beto@bar.test", Secret, "otra-clave", "Las contraseñas no coinciden."),
            (Email, Secret, Secret, "Ya existe una cuenta con ese correo."),
        })
        {
            (vm.CompanyName, vm.AdminName, vm.Email, vm.Password, vm.ConfirmPassword) = ("Bar Dos", "Beto", email, password, confirm);
            await vm.RegisterCommand.ExecuteAsync(null);
            Assert.Equal(error, vm.ErrorMessage);
        }

        // With a fresh email the form passes and a code is sent for that address and purpose.
        vm.Email = "beto@bar.test";
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.IsType<OtpPage>(app.Visible());
        Assert.Equal("b***@bar.test", Vm<OtpViewModel>(app).MaskedEmail);
        Assert.Equal("REGISTER", app.Get<AuthFlowContext>().Purpose);
        Assert.Equal(("beto@bar.test", "REGISTER"), (app.Cloud.Codes[^1].Email, app.Cloud.Codes[^1].Purpose));

        // The code goes down the sign-in branch, where the new company's unpaid subscription stops it.
        TypeCode((OtpPage)app.Visible()!, app.Cloud.Codes[^1].Code);
        await Vm<OtpViewModel>(app).VerifyCommand.ExecuteAsync(null);
        Assert.Contains("no está paga", Vm<OtpViewModel>(app).ErrorMessage);
        Assert.Null(app.PosWindow);
    }

    [Fact]
    public async Task Code_page_shows_a_wrong_code_resend_replaces_the_challenge_and_the_new_code_enters()
    {
        await using var app = await TestApp.StartAsync();
        PaidAccount(app);
        await LoginAsync(Vm<LoginViewModel>(app), Email, Secret);
        var page = Assert.IsType<OtpPage>(app.Visible());
        var vm = Vm<OtpViewModel>(app);
        // The code issued for this login, read from the cloud's list of sent codes.
        var first = app.Cloud.Codes[^1].Code;

        TypeCode(page, "123");
        await vm.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("Ingresá el código de 6 dígitos.", vm.ErrorMessage);
        // Picks a six-digit code that differs from the real one, so it always fails as incorrect,
        // not as too short.
        TypeCode(page, first == "111111" ? "222222" : "111111");
        await vm.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("Código incorrecto.", vm.ErrorMessage);

        // Resend issues a new challenge, so the token saved here must differ afterwards and the
        // new code must match it.
        var challenge = app.Get<AuthFlowContext>().ChallengeToken;
        await vm.ResendCommand.ExecuteAsync(null);
        Assert.Equal("Te enviamos un nuevo código.", app.Toasts[^1]);
        Assert.NotEqual(challenge, app.Get<AuthFlowContext>().ChallengeToken);

        TypeCode(page, app.Cloud.Codes[^1].Code);
        await vm.VerifyCommand.ExecuteAsync(null);
        await EnteredPosAsync(app);
    }

    [Fact]
    public async Task Trust_choice_reaches_the_cloud_then_the_session_entry_goes_on()
    {
        await using var app = await TestApp.StartAsync();
        PaidAccount(app);
        var login = Vm<LoginViewModel>(app);
        // With device remembering turned off at login, the trust question is asked after the code.
        login.RememberDevice = false;
        await LoginAsync(login, Email, Secret);
        TypeCode((OtpPage)app.Visible()!, app.Cloud.Codes[^1].Code);
        await Vm<OtpViewModel>(app).VerifyCommand.ExecuteAsync(null);

        // The device is recorded in the cloud but untrusted until the user continues.
        Assert.IsType<TrustDevicePage>(app.Visible());
        Assert.False(app.Cloud.Data.Devices.Single().Trusted);
        await Vm<TrustDeviceViewModel>(app).ContinueCommand.ExecuteAsync(null);
        Assert.True(app.Cloud.Data.Devices.Single().Trusted);
        await EnteredPosAsync(app);
    }

    [Fact]
    public async Task Forgot_password_sends_a_code_checks_the_new_password_and_the_new_one_logs_in()
    {
        await using var app = await TestApp.StartAsync();
        await TrustThisDeviceAsync(app, PaidAccount(app));
        await Vm<LoginViewModel>(app).GoToForgotPasswordCommand.ExecuteAsync(null);
        var forgot = Vm<ForgotPasswordViewModel>(app);

        // An empty email and an unknown email each stop before any code is sent.
        await forgot.SendCodeCommand.ExecuteAsync(null);
        Assert.Equal("Ingresá tu correo.", forgot.ErrorMessage);
        forgot.Email = "nadie@bar.test";
        await forgot.SendCodeCommand.ExecuteAsync(null);
        Assert.Equal("No encontramos una cuenta con ese correo.", forgot.ErrorMessage);
        forgot.Email = Email;
        // A known email sets the flow's purpose to password reset, so the code page leads to the
        // reset page.
        await forgot.SendCodeCommand.ExecuteAsync(null);
        Assert.Equal("PASSWORD_RESET", app.Get<AuthFlowContext>().Purpose);

        TypeCode((OtpPage)app.Visible()!, app.Cloud.Codes[^1].Code);
        await Vm<OtpViewModel>(app).VerifyCommand.ExecuteAsync(null);
        var reset = Assert.IsType<ResetPasswordPage>(app.Visible());
        var vm = (ResetPasswordViewModel)reset.BindingContext;
        foreach (var (password, confirm, error) in new[]
        {
            ("", "", "Completá ambos campos de contraseña."),
            ("corta", "corta", "La contraseña debe tener al menos 8 caracteres."),
            ("nueva-clave", "otra-clave", "Las contraseñas no coinciden."),
        })
        {
            // The reset page's fields are set through the named entries, not through the view
            // model, so each case reaches the view model through the page's own handlers.
            reset.FindByName<Entry>("NewPasswordEntry").Text = password;
            reset.FindByName<Entry>("ConfirmPasswordEntry").Text = confirm;
            await vm.ResetCommand.ExecuteAsync(null);
            Assert.Equal(error, vm.ErrorMessage);
        }

        // The new password field still holds the third row's value; only the confirmation is
        // changed to match.
        reset.FindByName<Entry>("ConfirmPasswordEntry").Text = "nueva-clave";
        await vm.ResetCommand.ExecuteAsync(null);
        Assert.Equal("Tu contraseña fue actualizada.", app.Toasts[^1]);
        var login = Vm<LoginViewModel>(app);
        Assert.IsType<LoginPage>(app.Visible());

        // The old password no longer works after the reset, and the new one enters.
        await LoginAsync(login, Email, Secret);
        Assert.Equal("Usuario o contraseña incorrectos.", login.ErrorMessage);
        await LoginAsync(login, Email, "nueva-clave");
        await EnteredPosAsync(app);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Subscription_window_shows_status_and_price_checks_out_and_enters_only_once_paid(bool logout)
    {
        // A saved session of a company whose subscription lapsed since: the next start opens the
        // subscription window.
        var env = new TestEnv();
        // The environment is shared so the second app finds the session the first one saved.
        var first = await TestApp.StartAsync(env: env);
        await first.SignInAsync();
        await EnteredPosAsync(first);
        // The first app's local POS host is stopped before a second app starts on the same
        // environment.
        await first.Get<Services.LocalPos.ILocalPosHostService>().StopAsync(default);
        var company = first.Cloud.Data.Companies.Single();
        // Marking the company expired after sign-in is what sends the restored session to the
        // subscription window.
        company.Status = "EXPIRED";
        await using var app = await TestApp.StartAsync(cloud: first.Cloud, env: env);

        // The restored session opens only the subscription window, not the POS.
        await app.WaitUntilAsync(() => app.App.Windows.Count == 1 && app.App.Windows[0].Page is SubscriptionPage);
        var window = app.App.Windows[0];
        var vm = Vm<SubscriptionViewModel>(app);
        // The price arrives asynchronously, so the test waits for a non-empty text.
        await app.WaitUntilAsync(() => vm.PriceText != "");
        Assert.Equal(("Suscripción vencida", "$ 25.000 / mes"), (vm.StatusText, vm.PriceText));

        // Checkout opens the company's checkout address in the browser and tells the user to
        // finish paying there.
        await vm.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal($"{app.Cloud.BaseUrl}/checkout/{company.Id}", app.Launched[^1]);
        Assert.Equal("Completá el pago en el navegador.", app.Toasts[^1]);

        // A refresh while still expired keeps the user out with an error.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Tu suscripción todavía no está activa.", vm.ErrorMessage);
        Assert.Null(app.PosWindow);

        // Logging out ends the cloud session with reason "LOGOUT" and returns to the login page.
        if (logout)
        {
            await vm.LogoutCommand.ExecuteAsync(null);
            Assert.IsType<LoginPage>(app.Visible());
            Assert.Equal("LOGOUT", app.Cloud.Data.Sessions[^1].EndReason);
            return;
        }

        // After payment goes through, a refresh enters the POS, closes the subscription window and
        // leaves the session open, with no end reason.
        app.Cloud.SetActive(company.Id);
        await vm.RefreshCommand.ExecuteAsync(null);
        await EnteredPosAsync(app);
        Assert.DoesNotContain(window, app.App.Windows);
        Assert.Null(app.Cloud.Data.Sessions[^1].EndReason);
    }

    [Fact]
    public async Task Devices_lists_the_company_devices_with_the_current_one_marked_and_revoke_removes_it()
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        await EnteredPosAsync(app);
        var user = app.Cloud.Data.Users.Single();
        // A second trusted device for the same user, so the list has two rows.
        app.Cloud.Data.Devices.Add(new Device { UserId = user.Id, DeviceId = "caja-2", DeviceName = "Caja 2", Platform = "Windows", Trusted = true });
        // A relative route, so the profile page is pushed onto the POS window's current
        // navigation.
        var profile = await app.GoToAsync<ProfilePage>("ProfilePage");

        profile.FindByName<Button>("DevicesButton").SendClicked();
        await app.WaitUntilAsync(() => app.Visible(app.PosWindow) is DevicesPage);
        var page = (DevicesPage)app.Visible(app.PosWindow)!;
        var vm = (DevicesViewModel)page.BindingContext;
        var list = page.FindByName<VerticalStackLayout>("DeviceList");
        // The rows are built asynchronously after the devices load, so the test waits for both of
        // them.
        await app.WaitUntilAsync(() => list.Children.Count == 2);
        // The added device is active and not current; the current one is matched by this device's
        // id.
        Assert.True(vm.Devices.Single(d => d.DeviceId == "caja-2") is { IsCurrent: false, Active: true });
        Assert.Equal(await app.Get<IDeviceIdService>().GetDeviceIdAsync(), vm.Devices.Single(d => d.IsCurrent).DeviceId);

        // Each row's binding context is the device it shows, which is how the row to revoke is
        // found.
        var row = list.Children.Cast<Element>()
            .Single(r => ((Models.Auth.TrustedDeviceInfo)r.BindingContext).DeviceId == "caja-2");
        var revoke = row.GetVisualTreeDescendants().OfType<Button>().Single();
        // The row's only button carries the revoke command and its parameter.
        revoke.Command.Execute(revoke.CommandParameter);
        // Revoking marks the device inactive in the list and untrusted in the cloud.
        await app.WaitUntilAsync(() => !vm.Devices.Single(d => d.DeviceId == "caja-2").Active);
        Assert.False(app.Cloud.Data.Devices.Single(d => d.DeviceId == "caja-2").Trusted);
        Assert.Equal("Dispositivo revocado.", app.Toasts[^1]);

        // Back returns to the profile page.
        page.FindByName<Button>("BackButton").SendClicked();
        await app.WaitUntilAsync(() => app.Visible(app.PosWindow) is ProfilePage);
    }

    [Fact]
    public async Task Contact_support_whatsapp_and_exit_reach_the_platform()
    {
        await using var app = await TestApp.StartAsync();
        var vm = Vm<LoginViewModel>(app);

        // Each command opens one link through the platform launcher, and the launches are checked
        // in the order they are made.
        await vm.OpenContactCommand.ExecuteAsync(null);
        await vm.OpenSupportEmailCommand.ExecuteAsync(null);
        await vm.OpenWhatsAppCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "tel:+540000000000", "mailto:soporte@soporte-pos.example", "https://wa.me/540000000000" }, app.Launched);

        // Exit asks the platform host to quit instead of closing a window.
        vm.ExitCommand.Execute(null);
        Assert.True(HeadlessHost.PlatformHost.QuitRequested);
    }

    /// <summary>The POS window opened and its home page finished loading from the database.</summary>
    private static Task EnteredPosAsync(TestApp app) =>
        app.WaitUntilAsync(() => app.PosWindow != null && app.Get<HomeViewModel>() is { IsLoading: false, Categories.Length: > 0 });

    /// <summary>
    /// Reads whatever page is visible now, so a stale result after navigation would be a different
    /// page's view model.
    /// </summary>
    private static T Vm<T>(TestApp app) => (T)app.Visible()!.BindingContext;

    /// <summary>
    /// Both fields are set before the command runs, as a user would fill them.
    /// </summary>
    private static async Task LoginAsync(LoginViewModel vm, string username, string password)
    {
        (vm.Username, vm.Password) = (username, password);
        await vm.LoginCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The account is made active straight away, so login gets past the subscription check.
    /// </summary>
    private static Company PaidAccount(TestApp app)
    {
        var company = app.Cloud.Data.CreateAccount("Bar Uno", "Ana", Email, Secret);
        app.Cloud.SetActive(company.Id);
        return company;
    }

    /// <summary>This device as remembered by the cloud after an earlier code.</summary>
    private static async Task TrustThisDeviceAsync(TestApp app, Company company)
    {
        // Single throws unless the company has exactly one user.
        var user = app.Cloud.Data.Users.Single(u => u.CompanyId == company.Id);
        var deviceId = await app.Get<IDeviceIdService>().GetDeviceIdAsync();
        // Recording this device's id as trusted lets the next login skip the code page.
        app.Cloud.Data.Devices.Add(new Device { UserId = user.Id, DeviceId = deviceId, Trusted = true });
    }

    /// <summary>Types the code into the page's six digit fields, one character each.</summary>
    private static void TypeCode(OtpPage page, string code)
    {
        var input = page.FindByName<OtpInputView>("CodeInput");
        // A code shorter than the digit count leaves the remaining fields empty, which is how a
        // short code is entered.
        for (var i = 0; i < OtpInputView.DigitCount; i++)
            input.FindByName<Entry>($"DigitEntry{i}").Text = i < code.Length ? code[i].ToString() : "";
    }
}
