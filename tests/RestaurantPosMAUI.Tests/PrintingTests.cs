using PrintSpooler;
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Tests;

public class PrintingTests
{
    private static ConfiguredPrinter Printer(string code, bool active = true, bool isDefault = false) =>
        new() { Code = code, Name = code, SystemPrinterName = "sys-" + code, IsActive = active, IsDefault = isDefault };

    [Fact]
    public void Configured_printer_store_keeps_one_default_migrates_legacy_once_and_numbers_codes()
    {
        using var env = new TestEnv();
        var store = new ConfiguredPrinterStore();

        store.Save([Printer(" printer-002 ", isDefault: true), Printer("PRINTER-005", isDefault: true)]);
        Assert.Equal(["PRINTER-002"], store.Load().Where(p => p.IsDefault).Select(p => p.Code));
        store.Save([Printer("PRINTER-002"), Printer("PRINTER-005")]);
        Assert.Equal("PRINTER-002", store.Load().Single(p => p.IsDefault).Code);
        // An inactive default gives way to the first active printer; codes match loosely.
        store.Save([Printer("PRINTER-002", active: false, isDefault: true), Printer("PRINTER-005")]);
        Assert.Equal("PRINTER-005", store.GetDefaultTicketPrinter()?.Code);
        Assert.Equal("sys-PRINTER-002", store.GetByCode(" printer-002")?.SystemPrinterName);
        Assert.Equal("PRINTER-006", ConfiguredPrinterStore.GenerateNextCode([.. store.Load(), Printer("OTRA-9")]));
        Assert.Equal("PRINTER-001", ConfiguredPrinterStore.GenerateNextCode([]));

        using var fresh = new TestEnv();
        new PrinterSettingsStore().Save(new PrinterSettings { PrinterTicket80mm = "EPSON TM-T20" });
        store.EnsureLegacyMigration(new PrinterSettingsStore());
        var migrated = Assert.Single(store.Load());
        Assert.True(migrated is { Code: "PRINTER-001", Name: "Caja principal", SystemPrinterName: "EPSON TM-T20", IsActive: true, IsDefault: true });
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
        Assert.Null(await printers.PrintTestAsync(PrinterKind.A4, "Oficina A4", 3, "Café del Puerto"));
        var jobs = spooler.GetJobs("Oficina A4");
        Assert.Equal(3, jobs.Count);
        Assert.All(jobs, job => Assert.Contains("Café del Puerto", File.ReadAllText(job)));

        Assert.Equal("Seleccioná una impresora.", await printers.PrintTestAsync(PrinterKind.A4, " ", 1, "X"));
        Assert.Contains("no está instalada", await printers.PrintTestAsync(PrinterKind.Ticket80mm, "Cocina", 1, "X"));
    }
}
