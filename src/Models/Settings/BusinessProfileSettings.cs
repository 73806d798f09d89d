namespace RestaurantPosMAUI.Models.Settings;

/// <summary>
/// Business address and phone printed on tickets; the company name comes from the session.
/// </summary>
public sealed class BusinessProfileSettings
{
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}
