namespace RestaurantPosMAUI.Helpers;

/// <summary>
/// Texts shown by code-built pages, by key; an unknown key is shown as itself.
/// </summary>
public static class LanguageHelper
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["TablesTitle"] = "Mesas",
    };

    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
