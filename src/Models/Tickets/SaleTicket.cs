/*
 * Data for a printed sale ticket: the business heading from the session and settings, the closed
 * order's figures and one line per product. Nullable fields stay null when they do not apply.
 */
namespace RestaurantPosMAUI.Models.Tickets;

/// <summary>
/// What a printed sale ticket shows: the business heading, the closed order and its lines,
/// totals and payment.
/// </summary>
public sealed class SaleTicket
{
    public long OrderId { get; set; }
    public DateTime Date { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public int? TableId { get; set; }
    public string Cashier { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a ticket with no lines still enumerates safely.
    /// </summary>
    public IReadOnlyList<SaleTicketLine> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public int TaxPercentage { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, like Order.CashAmountReceived and Order.CashChange.
    /// </summary>
    public decimal? CashReceived { get; set; }
    public decimal? CashChange { get; set; }
}

public sealed class SaleTicketLine
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Computed. UnitPrice 1200 with Quantity 3 gives 3600.
    /// </summary>
    public decimal LineTotal => UnitPrice * Quantity;
    public string? Notes { get; set; }
}
