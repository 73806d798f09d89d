namespace RestaurantPosMAUI.Models;

/// <summary>
/// Payment codes as stored on orders and cash movements, with their labels.
/// </summary>
public static class PaymentMethods
{
    public static readonly (string Code, string Label)[] All =
    {
        ("EFECTIVO", "Efectivo"),
        ("TARJETA", "Tarjeta"),
        ("TRANSFERENCIA", "Transferencia"),
        ("OTRO", "Otro")
    };

    /// <summary>
    /// Unknown codes are shown as they are.
    /// </summary>
    public static string GetLabel(string code) =>
        All.Where(p => p.Code == code).Select(p => p.Label).FirstOrDefault() ?? code;
}
