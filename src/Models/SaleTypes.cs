/*
 * Holds the string codes for the two sale types a sale can carry.
 */
namespace RestaurantPosMAUI.Models;

public static class SaleTypes
{
    public const string Mesa = "MESA";
    public const string Mostrador = "MOSTRADOR";
}
