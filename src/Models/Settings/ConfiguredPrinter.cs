using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPosMAUI.Models.Settings;

/// <summary>
/// A ticket printer set up on the profile screen, stored as JSON by ConfiguredPrinterStore.
/// IsActive and IsDefault notify because the profile list changes them in place.
/// </summary>
public partial class ConfiguredPrinter : ObservableObject
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SystemPrinterName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Width { get; set; } = string.Empty;

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isDefault;
}
