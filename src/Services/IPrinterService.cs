/*
 * Lists installed printer names, prints test pages and sale tickets, and builds preview lines;
 * both print calls return a nullable string.
 */
using RestaurantPosMAUI.Models.Settings;
using RestaurantPosMAUI.Models.Tickets;

namespace RestaurantPosMAUI.Services;

public interface IPrinterService
{
    IReadOnlyList<string> GetInstalledPrinters();
    Task<string?> PrintTestAsync(PrinterKind kind, string printerName, int copies, string companyName);
    Task<string?> PrintSaleTicketAsync(SaleTicket ticket, ConfiguredPrinter printer);
    string[] FormatTicketPreviewLines(SaleTicket ticket);
}
