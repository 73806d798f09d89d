using System.Globalization;

namespace RestaurantPosMAUI.Converters;

/// <summary>True becomes false and the other way round, in both directions.</summary>
public sealed class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;
}
