using RestaurantPosMAUI.Data;

namespace RestaurantPosMAUI.Models;

/// <summary>
/// A sale to be placed: the order's fields plus its lines, which PlaceOrderAsync stores together.
/// </summary>
public class OrderModel
{
    public DateTime OrderDate { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public decimal TotalAmountPaid { get; set; }
    public int TotalItemsCount { get; set; }
    public string SaleType { get; set; } = string.Empty;
    public int? TableId { get; set; }
    public OrderItem[] Items { get; set; } = Array.Empty<OrderItem>();
}
