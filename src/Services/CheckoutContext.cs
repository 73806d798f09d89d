/*
 * Holds the order that the cart page hands to the payment page: sale type, optional table, open
 * order id, items and amounts. SetFromCart fills it in one call and Clear returns it to a counter
 * sale with nothing in it.
 */
using RestaurantPosMAUI.Models;

namespace RestaurantPosMAUI.Services;

/// <summary>
/// Estado compartido entre la página de carrito y la de pago.
/// </summary>
public sealed class CheckoutContext
{
    public long? OpenOrderId { get; set; }
    public string SaleType { get; set; } = SaleTypes.Mostrador;
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public CartModel[] Items { get; set; } = Array.Empty<CartModel>();
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public int TaxPercentage { get; set; }

    /// <summary>
    /// A table sale only counts as a table order when a table id is also set.
    /// </summary>
    public bool IsTableOrder => SaleType == SaleTypes.Mesa && TableId is not null;

    public void SetFromCart(
        string saleType,
        RestaurantTableModel? table,
        long? openOrderId,
        IReadOnlyList<CartModel> items,
        decimal subtotal,
        decimal taxAmount,
        int taxPercentage,
        decimal total)
    {
        SaleType = saleType;
        // A null table clears both the table id and the table name.
        TableId = table?.Id;
        TableName = table?.Name;
        OpenOrderId = openOrderId;
        // ToArray takes a snapshot of the list, so later additions or removals in the cart do not
        // change the items held here.
        Items = items.ToArray();
        Subtotal = subtotal;
        TaxAmount = taxAmount;
        TaxPercentage = taxPercentage;
        Total = total;
    }

    /// <summary>
    /// Resets every field, including tax percentage, so a following checkout starts from a counter
    /// sale with zero amounts.
    /// </summary>
    public void Clear()
    {
        OpenOrderId = null;
        TableId = null;
        TableName = null;
        SaleType = SaleTypes.Mostrador;
        Items = Array.Empty<CartModel>();
        Subtotal = 0;
        TaxAmount = 0;
        Total = 0;
        TaxPercentage = 0;
    }
}
