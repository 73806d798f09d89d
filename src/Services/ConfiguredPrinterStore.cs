/*
 * Keeps the list of configured printers as JSON in preferences. Load and Save both pass every
 * entry through Normalize and drop entries without a code. Save also keeps exactly one default
 * whenever the list has printers. Lookups reload from preferences on each call, and a one-time
 * migration seeds the list from the older single-printer setting.
 */
using System.Text.Json;
using RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Services;

public sealed class ConfiguredPrinterStore : IConfiguredPrinterStore
{
    private const string PrintersKey = "configured_printers_v1";
    private const string MigratedKey = "configured_printers_migrated";

    public IReadOnlyList<ConfiguredPrinter> Load()
    {
        var json = Preferences.Default.Get(PrintersKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            // Nothing saved yet gives an empty list rather than null.
            return [];
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<ConfiguredPrinter>>(json) ?? [];
            return items
                .Select(Normalize)
                .Where(p => !string.IsNullOrWhiteSpace(p.Code))
                .ToList();
        }
        catch
        {
            // Unreadable JSON is treated as no printers; the next Save overwrites it.
            return [];
        }
    }

    public void Save(IReadOnlyList<ConfiguredPrinter> printers)
    {
        var items = printers.Select(Normalize).Where(p => !string.IsNullOrWhiteSpace(p.Code)).ToList();

        // An empty list stays without a default; otherwise the first printer becomes default if
        // none is marked.
        if (items.Count > 0 && !items.Any(p => p.IsDefault))
        {
            items[0].IsDefault = true;
        }

        // With several defaults the first one wins; for example defaults A and B leave only A. The
        // match is by code, so duplicate codes equal to the chosen one all stay marked.
        if (items.Count(p => p.IsDefault) > 1)
        {
            var chosen = items.First(p => p.IsDefault);
            foreach (var item in items)
            {
                item.IsDefault = item.Code == chosen.Code;
            }
        }

        var json = JsonSerializer.Serialize(items);
        Preferences.Default.Set(PrintersKey, json);
    }

    public ConfiguredPrinter? GetDefaultTicketPrinter()
    {
        var active = Load().Where(p => p.IsActive).ToArray();
        // Inactive printers are never returned, even if marked default; the first active printer
        // stands in, and null comes back when none is active.
        return active.FirstOrDefault(p => p.IsDefault) ?? active.FirstOrDefault();
    }

    public ConfiguredPrinter? GetByCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Stored codes are already trimmed and upper-case; the comparison also ignores case, so
        // "printer-002 " finds PRINTER-002.
        return Load().FirstOrDefault(p => p.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public void EnsureLegacyMigration(IPrinterSettingsStore legacyStore)
    {
        // The migrated flag makes this run at most once per install, whatever the outcome.
        if (Preferences.Default.Get(MigratedKey, false))
        {
            return;
        }

        // Existing printers take precedence, and the legacy setting is never merged into them.
        if (Load().Count > 0)
        {
            Preferences.Default.Set(MigratedKey, true);
            return;
        }

        var legacy = legacyStore.Load();
        if (string.IsNullOrWhiteSpace(legacy.PrinterTicket80mm))
        {
            Preferences.Default.Set(MigratedKey, true);
            return;
        }

        Save(
        [
            new ConfiguredPrinter
            {
                Code = "PRINTER-001",
                Name = "Caja principal",
                SystemPrinterName = legacy.PrinterTicket80mm,
                Type = "Térmica",
                Width = "80 mm",
                IsActive = true,
                IsDefault = true
            }
        ]);

        Preferences.Default.Set(MigratedKey, true);
    }

    /// <summary>
    /// Takes the highest number after the PRINTER- prefix and adds one, padding to three digits.
    /// For example PRINTER-001 and PRINTER-007 give PRINTER-008, an empty list gives PRINTER-001,
    /// and codes with other prefixes or non-numeric suffixes are ignored.
    /// </summary>
    public static string GenerateNextCode(IReadOnlyList<ConfiguredPrinter> printers)
    {
        var max = 0;
        foreach (var printer in printers)
        {
            var code = printer.Code ?? string.Empty;
            if (!code.StartsWith("PRINTER-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (int.TryParse(code["PRINTER-".Length..], out var n) && n > max)
            {
                max = n;
            }
        }

        return $"PRINTER-{(max + 1):000}";
    }

    /// <summary>
    /// Returns a new object rather than editing the input, so the default fixes in Save do not
    /// change the caller's list. Blank type and width become thermal and 80 mm.
    /// </summary>
    private static ConfiguredPrinter Normalize(ConfiguredPrinter p)
    {
        return new ConfiguredPrinter
        {
            Code = (p.Code ?? string.Empty).Trim().ToUpperInvariant(),
            Name = (p.Name ?? string.Empty).Trim(),
            SystemPrinterName = (p.SystemPrinterName ?? string.Empty).Trim(),
            Type = string.IsNullOrWhiteSpace(p.Type) ? "Térmica" : p.Type.Trim(),
            Width = string.IsNullOrWhiteSpace(p.Width) ? "80 mm" : p.Width.Trim(),
            IsActive = p.IsActive,
            IsDefault = p.IsDefault
        };
    }
}
