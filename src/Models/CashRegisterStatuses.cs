/*
 * Holds the string codes for an open or a closed cash register.
 */
namespace RestaurantPosMAUI.Models;

public static class CashRegisterStatuses
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
}
