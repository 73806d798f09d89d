/*
 * Drives the profile page through a full TestApp: sign in with a role, navigate the Shell to the
 * profile, set view-model properties and press buttons as a user would, then check toasts, the
 * stores and files the saves write, and what a newly created page loads back. LoadedAsync waits
 * for a page's view model to finish loading; OpenAsync and ReopenAsync call it. Card builds one
 * printer's card from a list's template so Find can reach its buttons. TapAsync waits for a button
 * to be enabled, clicks it and, when given a toast text, waits for a new toast and compares the
 * latest one.
 */
using System.Text.Json.Nodes;
using PrintSpooler;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Tests;

public class ProfileTests
{
    /// <summary>Signs in with the given system printers installed and opens the profile from the flyout.</summary>
    private static async Task<(TestApp App, ProfilePage Page, ProfileViewModel Vm)> OpenAsync(string role = "ADMIN", params string[] printers)
    {
        // Printers are installed before sign-in so the page finds them when it loads.
        var app = await TestApp.StartAsync();
        foreach (var printer in printers)
            new Spooler(app.AppData).Install(printer);
        await app.SignInAsync(role);
        var page = await app.GoToAsync<ProfilePage>("//ProfilePage");
        return (app, page, await LoadedAsync(app, page));
    }

    /// <summary>A new profile page, after going to the home page and back.</summary>
    private static async Task<ProfileViewModel> ReopenAsync(TestApp app)
    {
        await app.GoToAsync<MainPage>("//MainPage");
        var page = await app.GoToAsync<ProfilePage>("//ProfilePage");
        return await LoadedAsync(app, page);
    }

    // The page loads when it appears; the network switches are the last values it sets.
    private static async Task<ProfileViewModel> LoadedAsync(TestApp app, ProfilePage page)
    {
        var vm = Assert.IsType<ProfileViewModel>(page.BindingContext);
        await app.WaitUntilAsync(() => vm.CloudSyncEnabled);
        return vm;
    }

    /// <summary>The printer card as the list builds it for one printer.</summary>
    private static View Card(ProfilePage page, ConfiguredPrinter printer, string list = "TicketPrintersView")
    {
        // A card made from the template and bound to the same printer object the list holds, so
        // its buttons act on that printer.
        var card = (View)page.FindByName<CollectionView>(list).ItemTemplate.CreateContent();
        card.BindingContext = printer;
        return card;
    }

    private static Button Find(IVisualTreeElement view, string text) =>
        view.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text);

    private static ProfilePage Current(TestApp app) => (ProfilePage)app.Shell!.CurrentPage;

    private static async Task TapAsync(TestApp app, Button button, string? toast = null)
    {
        // Counting first means only a toast raised after this click is accepted.
        var shown = app.Toasts.Count;
        await app.WaitUntilAsync(() => button.IsEnabled);
        ((IButtonController)button).SendClicked();
        if (toast != null)
        {
            await app.WaitUntilAsync(() => app.Toasts.Count > shown);
            Assert.Equal(toast, app.Toasts[^1]);
        }
    }

    [Theory]
    [InlineData("ADMIN", "Administrador", true)]
    [InlineData("MOZO", "Mozo", false)]
    public async Task Profile_shows_company_user_role_and_app_version(string role, string roleDisplay, bool isAdmin)
    {
        var (app, page, vm) = await OpenAsync(role);
        // The discard declaration disposes the app when the test ends.
        await using var _ = app;

        var user = app.Cloud.Data.Users.Last();
        Assert.Equal(("Bar Uno", user.Name, user.Username, roleDisplay, isAdmin), (vm.CompanyName, vm.UserDisplayName, vm.Username, vm.RoleDisplay, vm.IsAdmin));
        // The label shows version and build from AppInfo.
        Assert.Equal($"Versión {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})", page.FindByName<Label>("VersionLabel").Text);
    }

    [Fact]
    public async Task Business_address_and_phone_are_saved_reloaded_and_printed_on_the_next_ticket()
    {
        var (app, page, vm) = await OpenAsync();
        await using var _a = app;

        // The surrounding spaces are trimmed on save, as the reloaded value shows.
        vm.BusinessAddress = "  Av. Costanera 100 ";
        vm.BusinessPhone = "555-0101";
        await TapAsync(app, Find(page, "Guardar datos"), "Datos del negocio guardados.");

        var reopened = await ReopenAsync(app);
        // A different view model, so the values it shows were read back from storage.
        Assert.NotSame(vm, reopened);
        Assert.Equal(("Av. Costanera 100", "555-0101"), (reopened.BusinessAddress, reopened.BusinessPhone));

        var db = app.Get<DataBaseService>();
        var (orderId, _) = await db.PlaceOrderAsync(new OrderModel
        {
            PaymentMode = "EFECTIVO", SaleType = SaleTypes.Mostrador, TotalAmountPaid = 1210m,
            Items = [new() { ItemId = 1, Name = "Flan", Price = 1000m, Quantity = 1 }]
        }, "ana", 1000m, 210m, 21, 1210m, 0m);
        var tickets = app.Get<ITicketService>();
        // The next ticket prints the saved address and the phone with a "Tel: " prefix.
        var lines = tickets.FormatPreviewLines((await tickets.BuildFromOrderAsync(orderId!.Value))!);
        Assert.Contains(lines, l => l.Trim() == "Av. Costanera 100");
        Assert.Contains(lines, l => l.Trim() == "Tel: 555-0101");
    }

    [Theory]
    [InlineData("127.0.0.1:{0}/", "http://127.0.0.1:{0}")]
    [InlineData(" https://127.0.0.1:{0} ", "https://127.0.0.1:{0}")]
    public async Task Network_settings_merge_into_the_local_config_and_reload_it(string typed, string saved)
    {
        var (app, page, vm) = await OpenAsync();
        await using var _a = app;
        // The expected URL with the port of the app's local POS API filled in.
        var expected = string.Format(saved, app.LocalPosPort);
        Assert.Equal(app.Cloud.BaseUrl, vm.CloudAuthApiUrl);
        Assert.StartsWith("POS en este equipo", vm.NetworkModeDescription);

        // Turning the local POS API on and cloud sync off changes the mode description.
        vm.UseLocalPosApi = true;
        vm.LocalPosApiBaseUrl = string.Format(typed, app.LocalPosPort);
        vm.CloudSyncEnabled = false;
        Assert.StartsWith("Mesas, pedidos", vm.NetworkModeDescription);
        await TapAsync(app, Find(page, "Guardar red"), "Configuración de red guardada.");

        var path = Path.Combine(app.AppData, "appconfig.local.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // The auth values already in the file are kept, so the network save merges into it rather
        // than replacing it.
        Assert.Equal((app.Cloud.BaseUrl, "127.0.0.1"), ((string)json["AuthApiBaseUrl"]!, (string)json["AuthApiHostIp"]!));
        Assert.Equal((true, expected, false), ((bool)json["UseLocalPosApi"]!, (string)json["LocalPosApiBaseUrl"]!, (bool)json["CloudSyncEnabled"]!));
        var config = app.Get<IAppConfigurationService>();
        // With the local API on, PosOperationsBaseUrl follows the local URL while the auth URL
        // stays on the cloud.
        Assert.Equal((true, expected, false, expected, app.Cloud.BaseUrl), (config.UseLocalPosApi, config.LocalPosApiBaseUrl, config.CloudSyncEnabled, config.PosOperationsBaseUrl, config.AuthApiBaseUrl));

        // A local config that can't be read is replaced by the next save.
        File.WriteAllText(path, "{ roto");
        await TapAsync(app, Find(page, "Guardar red"), "Configuración de red guardada.");
        Assert.Equal(expected, (string)JsonNode.Parse(File.ReadAllText(path))!["LocalPosApiBaseUrl"]!);
    }

    [Fact]
    public async Task Ticket_printers_are_added_switched_removed_saved_and_the_primary_picker_sets_the_default()
    {
        var (app, page, vm) = await OpenAsync("ADMIN", "Caja", "Cocina");
        await using var _a = app;
        // The installed printers are offered, the first is preselected and, with the list empty,
        // the new printer is marked default.
        Assert.Equal(["Caja", "Cocina"], vm.AvailablePrinters);
        Assert.Equal(("Caja", true), (vm.NewPrinterSystemName, vm.NewPrinterIsDefault));

        var add = Find(page, "Agregar impresora");
        // A missing name and a missing system device each stop the add with a toast.
        await TapAsync(app, add, "Ingresá un nombre para la impresora.");
        (vm.NewPrinterName, vm.NewPrinterSystemName) = ("Caja principal", null);
        await TapAsync(app, add, "Seleccioná el dispositivo del sistema.");
        Assert.Empty(vm.TicketPrinters);
        // Barra reuses the Cocina device; codes are numbered in order of adding.
        foreach (var (name, system) in new[] { ("Caja principal", "Caja"), ("Cocina", "Cocina"), ("Barra", "Cocina") })
        {
            (vm.NewPrinterName, vm.NewPrinterSystemName) = (name, system);
            await TapAsync(app, add);
        }
        Assert.Equal(["PRINTER-001", "PRINTER-002", "PRINTER-003"], vm.TicketPrinters.Select(p => p.Code));
        Assert.Equal([true, false, false], vm.TicketPrinters.Select(p => p.IsDefault));
        // After each add the form is reset and only the first printer keeps the default flag.
        Assert.Equal(("", false), (vm.NewPrinterName, vm.NewPrinterIsDefault));

        var (caja, cocina, barra) = (vm.TicketPrinters[0], vm.TicketPrinters[1], vm.TicketPrinters[2]);
        // Predeterminada moves the default to this printer and clears it on the others.
        await TapAsync(app, Find(Card(page, cocina), "Predeterminada"));
        Assert.Equal([false, true, false], vm.TicketPrinters.Select(p => p.IsDefault));
        var cajaCard = Card(page, caja);
        await TapAsync(app, Find(cajaCard, "Desactivar"));
        Assert.False(caja.IsActive);
        // The same card now shows Activar, so the button text follows IsActive.
        await TapAsync(app, Find(cajaCard, "Activar"));
        Assert.True(caja.IsActive);
        // The ✕ button removes Barra from the list.
        await TapAsync(app, Find(Card(page, barra), "✕"));
        await TapAsync(app, Find(page, "Guardar impresoras"), "Configuración de impresoras guardada.");

        var saved = app.Get<IConfiguredPrinterStore>().Load();
        Assert.Equal([("PRINTER-001", "Caja principal", "Caja", true, false), ("PRINTER-002", "Cocina", "Cocina", true, true)],
            saved.Select(p => (p.Code, p.Name, p.SystemPrinterName, p.IsActive, p.IsDefault)));
        // The default's system printer is also written as the legacy 80 mm ticket printer.
        Assert.Equal("Cocina", app.Get<IPrinterSettingsStore>().Load().PrinterTicket80mm);

        var reopened = await ReopenAsync(app);
        Assert.Equal(["PRINTER-001", "PRINTER-002"], reopened.TicketPrinters.Select(p => p.Code));
        Assert.Equal("Cocina", reopened.TicketPrinters.Single(p => p.IsDefault).Name);
        var editor = Card(Current(app), reopened.TicketPrinters[0], "TicketPrintersEditView");
        // The edit list's card shows name, code and system printer in its entries.
        Assert.Equal(["Caja principal", "PRINTER-001", "Caja"], editor.GetVisualTreeDescendants().OfType<Entry>().Select(e => e.Text));

        Current(app).FindByName<Picker>("PrimaryPrinterPicker").SelectedIndex = 0;
        // Choosing in the primary picker saves the default straight away, without pressing save.
        await app.WaitUntilAsync(() => app.Get<IConfiguredPrinterStore>().GetDefaultTicketPrinter()?.Code == "PRINTER-001");
        Assert.Equal([true, false], reopened.TicketPrinters.Select(p => p.IsDefault));
        Assert.Equal("Caja", app.Get<IPrinterSettingsStore>().Load().PrinterTicket80mm);
    }

    [Fact]
    public async Task A4_printer_and_copies_are_saved_and_test_prints_reach_the_spooler()
    {
        var (app, page, vm) = await OpenAsync("ADMIN", "Caja", "Oficina A4");
        await using var _a = app;
        var spooler = new Spooler(app.AppData);
        // The A4 printer defaults to the first installed printer and one copy.
        Assert.Equal(("Caja", "1"), (vm.SelectedPrinterA4, vm.CopiesA4Text));

        vm.SelectedPrinterA4 = "Oficina A4";
        vm.CopiesA4Text = "abc";
        await TapAsync(app, Find(page, "Guardar impresoras"), "Configuración de impresoras guardada.");
        // An unreadable copy count falls back to 1 when saved.
        Assert.Equal("1", vm.CopiesA4Text);
        vm.CopiesA4Text = " 2 ";
        await TapAsync(app, Find(page, "Guardar impresoras"), "Configuración de impresoras guardada.");
        var settings = app.Get<IPrinterSettingsStore>().Load();
        // " 2 " is trimmed and stored as 2 copies.
        Assert.Equal(("Oficina A4", 2), (settings.PrinterA4, settings.CopiesA4));

        var reopened = await ReopenAsync(app);
        Assert.Equal(("Oficina A4", "2"), (reopened.SelectedPrinterA4, reopened.CopiesA4Text));
        var current = Current(app);
        await TapAsync(app, Find(current, "Probar A4"), "Prueba A4 enviada a la impresora.");
        var jobs = spooler.GetJobs("Oficina A4");
        // Two copies give two jobs, each printed with the signed-in company name.
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs, job => Assert.Contains("Bar Uno", File.ReadAllText(job)));

        (reopened.NewPrinterName, reopened.NewPrinterSystemName) = ("Caja principal", "Caja");
        await TapAsync(app, Find(current, "Agregar impresora"));
        await TapAsync(app, Find(Card(current, reopened.TicketPrinters[0]), "Probar"), "Prueba enviada a PRINTER-001.");
        // The card's test print sends an 80 mm ticket test to the card's system printer.
        Assert.Contains("Ticket 80 mm", File.ReadAllText(Assert.Single(spooler.GetJobs("Caja"))));
        reopened.TicketPrinters[0].SystemPrinterName = "Cocina";
        // The test uses the system name as edited in memory, unsaved, so an uninstalled printer
        // produces an error toast.
        await TapAsync(app, Find(Card(current, reopened.TicketPrinters[0]), "Probar"), "No se pudo imprimir en Cocina: La impresora 'Cocina' no está instalada.");
    }

    [Fact]
    public async Task Devices_button_opens_the_devices_page_and_logout_ends_the_session()
    {
        var (app, page, _) = await OpenAsync();
        await using var _a = app;

        await TapAsync(app, Find(page, "Dispositivos"));
        // The devices page opens in the POS window.
        var devices = Assert.IsType<DevicesPage>(app.Visible(app.PosWindow));
        var devicesVm = (DevicesViewModel)devices.BindingContext;
        // The list loads with one device, the one in use.
        await app.WaitUntilAsync(() => devicesVm.Devices.Count == 1);
        Assert.True(devicesVm.Devices[0].IsCurrent);

        await TapAsync(app, Find(devices, "←"));
        await app.WaitUntilAsync(() => app.Visible(app.PosWindow) == page);
        // The session is taken before logout so its end reason can be checked after.
        var session = app.Cloud.Data.Sessions.Last();
        await TapAsync(app, Find(page, "Cerrar sesión"));
        // Logout closes the POS window, leaving one window that shows the login page.
        await app.WaitUntilAsync(() => app.PosWindow == null && app.App.Windows.Count == 1);
        Assert.IsType<LoginPage>(app.Visible());
        Assert.Equal("LOGOUT", session.EndReason);
        Assert.False(app.Get<ISessionService>().IsAuthenticated());
    }
}
