/*
 * Assembles a SaleTicket from a stored order, its items, the signed-in session and the business
 * profile, and sends it to a configured printer through IPrinterService. Preview formatting is
 * delegated to the same printer service, so a preview matches what prints. Printing picks the
 * printer by code, falls back to the default ticket printer and reports which one it used.
 */
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Tickets;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Builds the ticket of a stored order and prints it on a configured ticket printer.
/// </summary>
public sealed class TicketService : ITicketService
{
    private readonly DataBaseService _dataBaseService;
    private readonly ISessionService _sessionService;
    private readonly IBusinessProfileStore _businessProfileStore;
    private readonly IConfiguredPrinterStore _configuredPrinterStore;
    private readonly IPrinterService _printerService;

    public TicketService(
        DataBaseService dataBaseService,
        ISessionService sessionService,
        IBusinessProfileStore businessProfileStore,
        IConfiguredPrinterStore configuredPrinterStore,
        IPrinterService printerService)
    {
        _dataBaseService = dataBaseService;
        _sessionService = sessionService;
        _businessProfileStore = businessProfileStore;
        _configuredPrinterStore = configuredPrinterStore;
        _printerService = printerService;
    }

    public async Task<SaleTicket?> BuildFromOrderAsync(long orderId)
    {
        // A missing order yields null before any items, session or profile are read.
        var order = await _dataBaseService.GetOrderByIdAsync(orderId);
        if (order is null)
        {
            return null;
        }

        var items = await _dataBaseService.GetOrderItemsAsync(orderId);
        var session = await _sessionService.GetSessionAsync();
        var branch = session?.User.Branch;
        // As on the profile screen: a stored business value wins, a blank one falls back to the branch.
        var business = _businessProfileStore.Load();

        // The ticket date is the closing time when the order has one, else the order date. Company
        // and branch fields become empty strings when there is no session, and the total is the
        // amount the order recorded as paid.
        return new SaleTicket
        {
            OrderId = order.Id,
            Date = order.ClosedAt ?? order.OrderDate,
            CompanyName = session?.Company.Name ?? string.Empty,
            BranchName = branch?.Name ?? string.Empty,
            Address = string.IsNullOrWhiteSpace(business.Address) ? branch?.Address ?? string.Empty : business.Address,
            Phone = string.IsNullOrWhiteSpace(business.Phone) ? branch?.Phone ?? string.Empty : business.Phone,
            TableId = order.TableId,
            Cashier = order.ClosedByUser ?? string.Empty,
            Lines = items.Select(i => new SaleTicketLine
            {
                Name = i.Name,
                Quantity = i.Quantity,
                UnitPrice = i.Price,
                Notes = i.Notes
            }).ToArray(),
            Subtotal = order.Subtotal,
            TaxPercentage = order.TaxPercentage,
            TaxAmount = order.TaxAmount,
            Total = order.TotalAmountPaid,
            PaymentMode = PaymentMethods.GetLabel(order.PaymentMode),
            CashReceived = order.CashAmountReceived,
            CashChange = order.CashChange
        };
    }

    public string[] FormatPreviewLines(SaleTicket ticket) => _printerService.FormatTicketPreviewLines(ticket);

    public async Task<(bool Ok, string Message, string? PrinterUsed)> PrintTicketAsync(SaleTicket ticket, string? printerCode = null)
    {
        // When the code finds no printer, the default ticket printer is used. Printing stops only
        // when both lookups give null.
        var printer = _configuredPrinterStore.GetByCode(printerCode) ?? _configuredPrinterStore.GetDefaultTicketPrinter();
        if (printer is null)
        {
            return (false, "No hay impresora de tickets configurada.", null);
        }

        var error = await _printerService.PrintSaleTicketAsync(ticket, printer);
        // The printer code comes back on failure too, so the caller can name the printer that
        // failed.
        return error is null
            ? (true, $"Ticket enviado a {printer.Code}.", printer.Code)
            : (false, error, printer.Code);
    }
}
