namespace RestaurantPosMAUI.Data.Seed;

/// <summary>
/// The packaged catalog, Resources/Raw/maui_seed.json. Ids are kept as written, so the mappings
/// refer to them.
/// </summary>
public class MauiSeedDocument
{
    public List<MenuCategory> MenuCategories { get; set; } = new();
    public List<MenuItem> MenuItems { get; set; } = new();
    public List<MenuItemCategoryMapping> MenuItemCategoryMappings { get; set; } = new();
}
