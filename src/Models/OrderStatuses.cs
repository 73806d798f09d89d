/*
 * Holds the open and closed order status codes, spelled the same as the cash register ones.
 */
namespace RestaurantPosMAUI.Models;

public static class OrderStatuses
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
}
