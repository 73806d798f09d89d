/*
 * SQLite table models for cash-register bookkeeping: individual cash movements, the sessions a
 * register is opened and closed in, and the summary record written at each close. The nullable
 * long fields have the same type as the other tables' auto-increment Ids, which lets movements,
 * sessions and closes point at one another. Each Id stays 0 until SQLite assigns it on insert.
 */
using SQLite;
using RestaurantPosMAUI.Models;
namespace RestaurantPosMAUI.Data;

public class CashMovement
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    public DateTime BusinessDate { get; set; }
    /// <summary>
    /// A new movement starts as an income in the sale category unless the caller sets otherwise.
    /// </summary>
    public string MovementType { get; set; } = CashMovementTypes.Income;
    public string Category { get; set; } = CashMovementCategories.Sale;
    public string Concept { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public long? OrderId { get; set; }
    public int? TableId { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Now is read once, when the object is constructed, and is local time rather than
    /// UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public long? CashRegisterSessionId { get; set; }
    public long? SettledInCloseId { get; set; }
}

public class CashRegisterClose
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    public DateTime BusinessDate { get; set; }
    public long? CashRegisterSessionId { get; set; }
    public DateTime? PeriodStartedAt { get; set; }
    public DateTime ClosedAt { get; set; } = DateTime.Now;
    public string ClosedByUser { get; set; } = string.Empty;
    public int MovementCount { get; set; }
    public int SalesCount { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TotalCash { get; set; }
    public decimal TotalTransfer { get; set; }
    public decimal TotalCard { get; set; }
    public decimal TotalOther { get; set; }
    public decimal ManualIncome { get; set; }
    public decimal ManualExpense { get; set; }
    public decimal Withdrawals { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// CountedCash can be null, but CashDifference cannot, so it stays 0 unless it is set.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal CashDifference { get; set; }
    public int? BranchId { get; set; }
}

public class CashRegisterSession
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    public DateTime OpenedAt { get; set; } = DateTime.Now;
    public string OpenedByUser { get; set; } = string.Empty;
    public string Status { get; set; } = CashRegisterStatuses.Open;
    public DateTime? ClosedAt { get; set; }
    public string? ClosedByUser { get; set; }
    public long? CloseRecordId { get; set; }
    public int? BranchId { get; set; }
}
