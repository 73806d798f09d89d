/*
 * SQLite-net tables for sales: orders, their lines, the restaurant's tables and an audit log. An
 * OrderItem points to its order through OrderId and to the menu through ItemId. It also stores its
 * own name, icon and price, so a stored line keeps those values whatever later happens to the menu
 * item. Amounts are decimals, and the cash fields are nullable so they can stay empty.
 */
using SQLite;
namespace RestaurantPosMAUI.Data;

/// <summary>
/// Table name "Order" is an SQL keyword; hand-written SQL quotes it.
/// </summary>
public class Order
{
    /// <summary>
    /// Order and order-line ids are long, while menu and table ids are int.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string? ClosedByUser { get; set; }
    /// <summary>
    /// "OPEN" or "CLOSED" (OrderStatuses).
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string PaymentMode { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public int TaxPercentage { get; set; }
    public decimal TotalAmountPaid { get; set; }
    public int TotalItemsCount { get; set; }
    /// <summary>
    /// "MOSTRADOR" or "MESA" (SaleTypes).
    /// </summary>
    public string SaleType { get; set; } = string.Empty;
    public int? TableId { get; set; }
    public decimal? CashAmountReceived { get; set; }
    public decimal? CashChange { get; set; }
}

public class OrderItem
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    /// <summary>
    /// Holds the Order.Id this line belongs to. The line is linked to its order only by this value.
    /// </summary>
    public long OrderId { get; set; }
    public int ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int Quantity { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Computed, not stored. Price 3500 with Quantity 2 gives 7000.
    /// </summary>
    [Ignore]
    public decimal Amount => Price * Quantity;
}

public class RestaurantTable
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    /// <summary>
    /// Number is what RestaurantTableModel shows when Name is blank.
    /// </summary>
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class PosAuditLog
{
    /// <summary>
    /// Each row records one action. EntityType with EntityId names the record it touched, and both
    /// may be null.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Username { get; set; }
    public string? Role { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public long? EntityId { get; set; }
    public string? Details { get; set; }
}
