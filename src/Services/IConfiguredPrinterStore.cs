/*
 * Keeps the configured printer list, loaded and saved as a whole, with lookups for the default
 * ticket printer and by code; both lookups may return null, GetByCode also accepts a null code,
 * and EnsureLegacyMigration takes the older printer settings store.
 */
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public interface IConfiguredPrinterStore
{
    IReadOnlyList<ConfiguredPrinter> Load();
    void Save(IReadOnlyList<ConfiguredPrinter> printers);
    ConfiguredPrinter? GetDefaultTicketPrinter();
    ConfiguredPrinter? GetByCode(string? code);
    void EnsureLegacyMigration(IPrinterSettingsStore legacyStore);
}
