/*
 * String codes for the category of a cash movement: sale, manual income, manual expense or
 * withdrawal.
 */
namespace RestaurantPosMAUI.Models;

public static class CashMovementCategories
{
    public const string Sale = "VENTA";
    public const string ManualIncome = "INGRESO_MANUAL";
    public const string ManualExpense = "EGRESO_MANUAL";
    public const string Withdrawal = "RETIRO";
}
