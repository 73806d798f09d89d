/*
 * Holds the two string codes that mark a cash movement as income or expense.
 */
namespace RestaurantPosMAUI.Models;

public static class CashMovementTypes
{
    public const string Income = "INGRESO";
    public const string Expense = "EGRESO";
}
