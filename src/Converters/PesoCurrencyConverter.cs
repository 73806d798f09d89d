using System.Globalization;

namespace RestaurantPosMAUI.Converters;

/// <summary>
/// Shows an amount as pesos in the app's es-AR style, "$ 1.235", the form that
/// SubscriptionDisplay.FormatPrice uses.
/// </summary>
public sealed class PesoCurrencyConverter : IValueConverter
{
    private static readonly CultureInfo Peso = new("es-AR");

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            null => string.Empty,
            IConvertible number when value is not string => string.Format(Peso, "$ {0:N0}", number.ToDecimal(Peso)),
            _ => value.ToString(),
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        decimal.TryParse(value?.ToString()?.Replace("$", "").Trim(), NumberStyles.Number, Peso, out var amount)
            ? amount
            : 0m;
}
