/*
 * Plain result shapes returned by queries and by the pay and cash-register operations. None has
 * SQLite attributes, so they are built from query results and are never stored as tables.
 */
namespace RestaurantPosMAUI.Data;

/// <summary>
/// The state of one table: its open order, if any, next to today's closed orders.
/// RestaurantTableModel.FromEntity turns it into the labels on the table list.
/// </summary>
public class TableStateInfo
{
    public bool HasOpenOrder { get; set; }
    public long? OpenOrderId { get; set; }
    public int ClosedOrdersToday { get; set; }
    public decimal ClosedTotalToday { get; set; }
    public int OpenItemCount { get; set; }
    public decimal OpenOrderTotal { get; set; }
}

public class TableDaySummary
{
    public int OrderCount { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// The outcome of paying a table's order. CashChange is nullable, so it can be left unset.
/// </summary>
public class PayTableOrderResult
{
    public long OrderId { get; set; }
    public int TableId { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Total { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string ClosedByUser { get; set; } = string.Empty;
    public decimal? CashChange { get; set; }
}

/// <summary>
/// One page of rows, together with the row count across all pages, so the screen can show page
/// navigation.
/// </summary>
public class PagedResult<T>
{
    public T[] Items { get; set; } = Array.Empty<T>();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// 21 rows in pages of 10 make 3 pages; no rows make 0.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (TotalCount + PageSize - 1) / PageSize : 0;
}

/// <summary>
/// A day's sales split by payment method, plus manual income, expenses and withdrawals. Movements
/// holds the individual cash entries behind those figures.
/// </summary>
public class CashDayTotals
{
    public int SalesCount { get; set; }
    public decimal TotalSales { get; set; }
    public decimal CashTotal { get; set; }
    public decimal TransferTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal OtherTotal { get; set; }
    public decimal ManualIncome { get; set; }
    public decimal ManualExpense { get; set; }
    public decimal Withdrawals { get; set; }
    public decimal ExpectedCash { get; set; }
    public CashMovement[] Movements { get; set; } = Array.Empty<CashMovement>();
}

public class CashRegisterSessionInfo
{
    public long Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public string OpenedByUser { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// PendingTotals is never null, because it starts as an empty CashDayTotals.
/// </summary>
public class CashRegisterSummary
{
    /// <summary>
    /// Null when no register session is open.
    /// </summary>
    public CashRegisterSessionInfo? OpenSession { get; set; }
    public CashDayTotals PendingTotals { get; set; } = new();
    public bool HasPendingMovements { get; set; }
}
