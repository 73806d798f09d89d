/*
 * Enumerates the two printer formats; test printing takes a PrinterKind to pick one.
 */
namespace RestaurantPosMAUI.Models.Settings;

public enum PrinterKind
{
    A4,
    Ticket80mm
}
