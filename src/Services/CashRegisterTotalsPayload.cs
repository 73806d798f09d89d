/*
 * Carries a shift's totals at cash register closing: sales broken down by payment method, manual
 * income and expense, withdrawals and expected cash, plus counts of sales and pending movements.
 */
namespace RestaurantPosMAUI.Services;

/// <summary>
/// Totales del turno al cerrar caja.
/// </summary>
public sealed class CashRegisterTotalsPayload
{
    public decimal CashTotal { get; set; }
    public decimal TransferTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal OtherTotal { get; set; }
    public decimal TotalSales { get; set; }
    public decimal ManualIncome { get; set; }
    public decimal ManualExpense { get; set; }
    public decimal Withdrawals { get; set; }
    public decimal ExpectedCash { get; set; }
    public int SalesCount { get; set; }
    public int PendingMovementCount { get; set; }
}
