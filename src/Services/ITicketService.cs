/*
 * Builds a sale ticket from an order id, which may yield null, formats preview lines, and prints
 * with an optional printer code, reporting the printer used.
 */
using RestaurantPosMAUI.Models.Tickets;

namespace RestaurantPosMAUI.Services;

public interface ITicketService
{
    Task<SaleTicket?> BuildFromOrderAsync(long orderId);
    string[] FormatPreviewLines(SaleTicket ticket);
    Task<(bool Ok, string Message, string? PrinterUsed)> PrintTicketAsync(SaleTicket ticket, string? printerCode = null);
}
