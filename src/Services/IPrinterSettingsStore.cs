/*
 * Loads and saves a single PrinterSettings object; IConfiguredPrinterStore.EnsureLegacyMigration
 * takes this store.
 */
using RestaurantPosMAUI.Models.Settings;
using Microsoft.Maui.Storage;

namespace RestaurantPosMAUI.Services;

public interface IPrinterSettingsStore
{
    PrinterSettings Load();
    void Save(PrinterSettings settings);
}
