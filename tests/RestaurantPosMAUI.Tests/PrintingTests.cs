/*
 * Covers three parts of printing: ConfiguredPrinterStore's choice of default, code matching and
 * numbering, and one-time legacy migration; PrinterService test prints, which land as jobs in a
 * Spooler in the app data folder; and TicketService, which builds a ticket from a stored closed
 * order and prints it on the default or a named printer.
 */
using PrintSpooler;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

public class PrintingTests
{
    /// <summary>
    /// A printer whose system name is its code prefixed with "sys-", active and not default unless
    /// told otherwise.
    /// </summary>
    private static ConfiguredPrinter Printer(string code, bool active = true, bool isDefault = false) =>
        new() { Code = code, Name = code, SystemPrinterName = "sys-" + code, IsActive = active, IsDefault = isDefault };

    [Fact]
    public void Configured_printer_store_keeps_one_default_migrates_legacy_once_and_numbers_codes()
    {
        using var env = new TestEnv();
        var store = new ConfiguredPrinterStore();

        // Codes are saved trimmed and upper-cased, and with two defaults only the first keeps the
        // flag.
        store.Save([Printer(" printer-002 ", isDefault: true), Printer("PRINTER-005", isDefault: true)]);
        Assert.Equal(["PRINTER-002"], store.Load().Where(p => p.IsDefault).Select(p => p.Code));
        // With no default marked, the first printer comes back as the default.
        store.Save([Printer("PRINTER-002"), Printer("PRINTER-005")]);
        Assert.Equal("PRINTER-002", store.Load().Single(p => p.IsDefault).Code);
        // An inactive default gives way to the first active printer; codes match loosely.
        store.Save([Printer("PRINTER-002", active: false, isDefault: true), Printer("PRINTER-005")]);
        Assert.Equal("PRINTER-005", store.GetDefaultTicketPrinter()?.Code);
        Assert.Equal("sys-PRINTER-002", store.GetByCode(" printer-002")?.SystemPrinterName);
        // The next code follows the highest PRINTER number, 005 → 006; a code of another form such
        // as OTRA-9 is ignored, and an empty list starts at 001.
        Assert.Equal("PRINTER-006", ConfiguredPrinterStore.GenerateNextCode([.. store.Load(), Printer("OTRA-9")]));
        Assert.Equal("PRINTER-001", ConfiguredPrinterStore.GenerateNextCode([]));

        // The new environment gives empty stores, so the migration finds only the legacy 80 mm
        // printer setting.
        using var fresh = new TestEnv();
        new PrinterSettingsStore().Save(new PrinterSettings { PrinterTicket80mm = "EPSON TM-T20" });
        store.EnsureLegacyMigration(new PrinterSettingsStore());
        var migrated = Assert.Single(store.Load());
        Assert.True(migrated is { Code: "PRINTER-001", Name: "Caja principal", SystemPrinterName: "EPSON TM-T20", IsActive: true, IsDefault: true });
        // After the list is emptied the migration adds nothing again, so it runs only once.
        store.Save([]);
        store.EnsureLegacyMigration(new PrinterSettingsStore());
        Assert.Empty(store.Load());
    }

    [Fact]
    public async Task Test_print_spools_one_job_per_copy_with_the_company_name()
    {
        using var env = new TestEnv();
        var spooler = new Spooler(env.AppData);
        spooler.Install("Oficina A4");
        var printers = new PrinterService();

        Assert.Equal(["Oficina A4"], printers.GetInstalledPrinters());
        // Null means success; three copies give three spooled jobs.
        Assert.Null(await printers.PrintTestAsync(PrinterKind.A4, "Oficina A4", 3, "Café del Puerto"));
        var jobs = spooler.GetJobs("Oficina A4");
        Assert.Equal(3, jobs.Count);
        Assert.All(jobs, job => Assert.Contains("Café del Puerto", File.ReadAllText(job)));

        // A blank printer name and a printer not installed each return a message instead of
        // printing.
        Assert.Equal("Seleccioná una impresora.", await printers.PrintTestAsync(PrinterKind.A4, " ", 1, "X"));
        Assert.Contains("no está instalada", await printers.PrintTestAsync(PrinterKind.Ticket80mm, "Cocina", 1, "X"));
    }

    [Fact]
    public async Task Ticket_from_a_stored_closed_order_prints_on_the_default_or_the_named_printer()
    {
        using var env = new TestEnv();
        var spooler = new Spooler(env.AppData);
        spooler.Install("Caja");
        spooler.Install("Barra");
        var printerStore = new ConfiguredPrinterStore();
        // Two installed printers, with Caja as the default.
        printerStore.Save([new() { Code = "PRINTER-001", SystemPrinterName = "Caja", IsActive = true, IsDefault = true },
            new() { Code = "PRINTER-002", SystemPrinterName = "Barra", IsActive = true }]);
        new BusinessProfileStore().Save(new BusinessProfileSettings { Address = "Av. Costanera 100" });
        var db = new DataBaseService(new ProductImageCache());
        var session = new AuthSession
        {
            Company = new AuthCompany { Name = "Café del Puerto" },
            User = new AuthUser { Branch = new AuthBranch { Name = "Centro", Address = "Calle 1", Phone = "555-0101" } }
        };
        var sessions = new SessionService();
        await sessions.SaveSessionAsync(session);
        var tickets = new TicketService(db, sessions, new BusinessProfileStore(), printerStore, new PrinterService());
        var (orderId, _) = await db.PlaceOrderAsync(new OrderModel
        {
            PaymentMode = "EFECTIVO", SaleType = SaleTypes.Mostrador, TotalAmountPaid = 12705m,
            Items = [new() { ItemId = 1, Name = "Milanesa", Price = 4500m, Quantity = 2 }, new() { ItemId = 2, Name = "Flan", Price = 1500m, Quantity = 1, Notes = "sin crema" }]
        }, "ana", 10500m, 2205m, 21, 13000m, 295m);

        var ticket = await tickets.BuildFromOrderAsync(orderId!.Value);
        Assert.NotNull(ticket);
        Assert.Equal([("Milanesa", 2, 9000m), ("Flan", 1, 1500m)], ticket.Lines.Select(l => (l.Name, l.Quantity, l.LineTotal)));
        Assert.Equal((10500m, 2205m, 12705m, 295m), (ticket.Subtotal, ticket.TaxAmount, ticket.Total, ticket.CashChange));
        // The address comes from the business profile, not the branch, while the phone, unset in
        // the profile, comes from the branch; the payment mode is shown as "Efectivo".
        Assert.Equal(("Café del Puerto", "Av. Costanera 100", "555-0101", "Efectivo", "ana"), (ticket.CompanyName, ticket.Address, ticket.Phone, ticket.PaymentMode, ticket.Cashier));
        // An order id that does not exist gives no ticket.
        Assert.Null(await tickets.BuildFromOrderAsync(orderId.Value + 1));

        Assert.Equal((true, "PRINTER-001"), Pick(await tickets.PrintTicketAsync(ticket)));
        var printed = File.ReadAllText(Assert.Single(spooler.GetJobs("Caja")));
        // The spooled job holds the preview lines joined by newlines, and the line notes.
        Assert.Contains(string.Join(Environment.NewLine, tickets.FormatPreviewLines(ticket)), printed);
        Assert.Contains("sin crema", printed);
        // The printer code is matched regardless of case.
        Assert.Equal((true, "PRINTER-002"), Pick(await tickets.PrintTicketAsync(ticket, "printer-002")));
        Assert.Single(spooler.GetJobs("Barra"));

        printerStore.Save([new() { Code = "PRINTER-001", SystemPrinterName = "Caja", IsActive = false }]);
        // With no active printer the call fails with a message and no printer used.
        Assert.Equal((false, "No hay impresora de tickets configurada.", null), await tickets.PrintTicketAsync(ticket));
    }

    /// <summary>
    /// Keeps the outcome and the printer used, dropping the message.
    /// </summary>
    private static (bool, string?) Pick((bool Ok, string Message, string? PrinterUsed) result) => (result.Ok, result.PrinterUsed);
}
