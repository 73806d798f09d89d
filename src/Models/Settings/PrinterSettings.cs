namespace RestaurantPosMAUI.Models.Settings;

/// <summary>
/// The A4 printer and the older single ticket printer, each with its copy count.
/// </summary>
public sealed class PrinterSettings
{
    public string PrinterA4 { get; set; } = string.Empty;
    public int CopiesA4 { get; set; } = 1;
    public string PrinterTicket80mm { get; set; } = string.Empty;
    public int CopiesTicket80mm { get; set; } = 1;
}
