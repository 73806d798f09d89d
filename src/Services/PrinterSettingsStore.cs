/*
 * Saves and restores the A4 and 80 mm ticket printer choices and their copy counts as four
 * separate app preferences, each under its own key.
 */
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public sealed class PrinterSettingsStore : IPrinterSettingsStore
{
    private const string PrinterA4Key = "printer_a4";
    private const string CopiesA4Key = "printer_copies_a4";
    private const string PrinterTicketKey = "printer_ticket_80mm";
    private const string CopiesTicketKey = "printer_copies_ticket_80mm";

    public PrinterSettings Load()
    {
        // An unsaved setting loads as no printer and one copy.
        return new PrinterSettings
        {
            PrinterA4 = Preferences.Default.Get(PrinterA4Key, string.Empty),
            CopiesA4 = Preferences.Default.Get(CopiesA4Key, 1),
            PrinterTicket80mm = Preferences.Default.Get(PrinterTicketKey, string.Empty),
            CopiesTicket80mm = Preferences.Default.Get(CopiesTicketKey, 1)
        };
    }

    public void Save(PrinterSettings settings)
    {
        // A null printer name is stored as empty, so Load gives back empty rather than null.
        Preferences.Default.Set(PrinterA4Key, settings.PrinterA4 ?? string.Empty);
        Preferences.Default.Set(CopiesA4Key, settings.CopiesA4);
        Preferences.Default.Set(PrinterTicketKey, settings.PrinterTicket80mm ?? string.Empty);
        Preferences.Default.Set(CopiesTicketKey, settings.CopiesTicket80mm);
    }
}
