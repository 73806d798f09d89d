using RestaurantPosMAUI.Models;
using Settings = RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Pages;

public partial class ProfilePage : ContentPage
{
    private static DataTemplate CreatePrinterTemplate()
    {
        // The factory runs once per item, giving every printer its own entries.
        return new DataTemplate(() =>
        {
            var nameEntry = new Entry();
            // nameof yields only the last member name, so the path is "Name", resolved against
            // each item's printer binding context.
            nameEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.Name));

            var codeEntry = new Entry();
            codeEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.Code));

            var systemPrinterEntry = new Entry();
            systemPrinterEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.SystemPrinterName));

            return new VerticalStackLayout
            {
                Children = { nameEntry, codeEntry, systemPrinterEntry }
            };
        });
    }
}
