namespace RestaurantPosMAUI.ViewModels;

/// <summary>
/// A read-only line of a checkout, shown before paying.
/// </summary>
public class CheckoutLineItem
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}
