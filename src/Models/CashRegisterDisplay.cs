namespace RestaurantPosMAUI.Models;

public static class CashRegisterDisplay
{
    /// <summary>
    /// Null means no session is open; unknown statuses are shown as they are.
    /// </summary>
    public static string GetStatusLabel(string? status) => status switch
    {
        null => "Sin caja abierta",
        CashRegisterStatuses.Open => "Caja abierta",
        CashRegisterStatuses.Closed => "Caja cerrada",
        _ => status
    };
}
