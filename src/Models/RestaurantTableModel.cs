/*
 * A table as the table screens show it: the stored table combined with its current order state. It
 * gives a display name, a free or occupied label and a one-line summary.
 */
using RestaurantPosMAUI.Data;

namespace RestaurantPosMAUI.Models;

public class RestaurantTableModel
{
    public int Id { get; set; }
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// When Name is blank, table Number 7 gives "Mesa 07".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"Mesa {Number:00}" : Name;
    public bool IsOccupied { get; set; }
    public long? OpenOrderId { get; set; }
    public string StatusLabel => IsOccupied ? "Ocupada" : "Libre";
    /// <summary>
    /// Set once by FromEntity. An occupied table shows its open item count and total. A free table
    /// shows today's closed orders and their total. Both totals use N0 in the current culture.
    /// </summary>
    public string SummaryLabel { get; set; } = string.Empty;

    /// <summary>
    /// Without a state the table reads as free with no orders today.
    /// </summary>
    public static RestaurantTableModel FromEntity(RestaurantTable table, TableStateInfo? state = null) => new()
    {
        Id = table.Id,
        Number = table.Number,
        Name = table.Name,
        IsOccupied = state?.HasOpenOrder ?? false,
        OpenOrderId = state?.OpenOrderId,
        SummaryLabel = state?.HasOpenOrder == true
            ? $"{state.OpenItemCount} producto(s) · ${state.OpenOrderTotal:N0}"
            : $"{state?.ClosedOrdersToday ?? 0} cobrada(s) hoy · ${state?.ClosedTotalToday ?? 0:N0}"
    };

    /// <summary>
    /// Lets pickers with no display binding show DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
