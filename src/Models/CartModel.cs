using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPosMAUI.Models;

/// <summary>
/// One editable cart line; Price, Quantity and Notes raise changes, so the cart's totals follow.
/// </summary>
public partial class CartModel : ObservableObject
{
    public int itemID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public bool HasProductImage { get; set; }
    /// <summary>
    /// The stored OrderItem's id when the line was loaded from an open order.
    /// </summary>
    public long? OrderLineId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    [NotifyPropertyChangedFor(nameof(PriceText))]
    private decimal _price;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private int _quantity;

    [ObservableProperty] private string _notes = string.Empty;

    public decimal Amount => Price * Quantity;

    /// <summary>
    /// The price as edited text, in the current culture; text that is not a number is ignored.
    /// </summary>
    public string PriceText
    {
        get => Price.ToString("0.##", CultureInfo.CurrentCulture);
        set
        {
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var price))
                Price = price;
        }
    }
}
