/*
 * Checks that the started app's resource dictionary holds the expected colours and converters, and
 * that the two value converters behave as the pages rely on. The first test boots a full test app
 * and probes resources by key, while the second calls the converters directly with no app.
 */
using System.Globalization;
using RestaurantPosMAUI.Converters;

namespace RestaurantPosMAUI.Tests;

public class AppResourcesTests
{
    /// <summary>
    /// Each key must resolve to a Color in the started app's resources. The key is also the failure
    /// message, so a missing entry names itself.
    /// </summary>
    private static readonly string[] ColourKeys =
    {
        "Primary", "PrimaryDark", "Secondary", "PrimaryText", "SecondaryText", "PageBackground",
        "CardBackground", "BorderColor", "Danger", "Error", "SurfaceMuted", "SurfaceContainerLowest",
        "OnSurface", "Outline",
    };

    [Fact]
    public async Task App_resources_load_with_every_colour_and_both_converters()
    {
        await using var started = await TestApp.StartAsync();
        var app = started.App;

        foreach (var key in ColourKeys)
            Assert.True(app.Resources.TryGetValue(key, out var value) && value is Color, key);
        Assert.IsType<PesoCurrencyConverter>(app.Resources["PesoCurrency"]);
        Assert.IsType<InvertBoolConverter>(app.Resources["InvertBool"]);
    }

    [Fact]
    public void Peso_converter_formats_es_AR_and_bool_converter_inverts_both_ways()
    {
        var peso = new PesoCurrencyConverter();
        // Whatever culture is passed, the converter groups thousands with a dot and rounds to
        // whole pesos, so 1234.5m becomes "$ 1.235". It accepts a double as well as a decimal.
        Assert.Equal("$ 1.235", peso.Convert(1234.5m, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("$ 12.000", peso.Convert(12000.0, typeof(string), null, CultureInfo.InvariantCulture));
        // Null gives an empty string, not "$ 0".
        Assert.Equal("", peso.Convert(null, typeof(string), null, CultureInfo.InvariantCulture));

        var invert = new InvertBoolConverter();
        Assert.Equal(false, invert.Convert(true, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(true, invert.Convert(false, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(true, invert.ConvertBack(false, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(false, invert.ConvertBack(true, typeof(bool), null, CultureInfo.InvariantCulture));
    }
}
