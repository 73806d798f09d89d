/*
 * The fallback catalogue holds four categories, four items and four mappings, one item per
 * category. Category and item ids are written out so that the mappings can refer to them. Each
 * method builds a new list on every call, so a caller may change what it gets back.
 */
namespace RestaurantPosMAUI.Data.Seed;

/// <summary>
/// Built-in catalog, used when maui_seed.json cannot be read. English category names are renamed
/// to Spanish after seeding, as for the packaged file.
/// </summary>
public static class SeedData
{
    /// <summary>
    /// Icons are file names of image resources.
    /// </summary>
    public static List<MenuCategory> GetMenuCategories() => new()
    {
        new MenuCategory { Id = 1, Name = "Beverages", Icon = "beverages.png" },
        new MenuCategory { Id = 2, Name = "Main Course", Icon = "meal.png" },
        new MenuCategory { Id = 3, Name = "Desserts", Icon = "desserts.png" },
        new MenuCategory { Id = 4, Name = "Fast Food", Icon = "fastfood.png" }
    };

    /// <summary>
    /// Every item uses meal.png and has no ImageUrl, so DisplayImage shows the icon. Only the water
    /// has a barcode.
    /// </summary>
    public static List<MenuItem> GetMenuItems() => new()
    {
        new MenuItem { Id = 1, Name = "Agua mineral", Icon = "meal.png", Price = 1200m, Barcode = "7790000000011", Subcategory = "Bebidas", Country = "AR" },
        new MenuItem { Id = 2, Name = "Milanesa con papas", Icon = "meal.png", Price = 9500m, Subcategory = "Plato principal", Country = "AR" },
        new MenuItem { Id = 3, Name = "Flan casero", Icon = "meal.png", Price = 3500m, Subcategory = "Postres", Country = "AR" },
        new MenuItem { Id = 4, Name = "Hamburguesa completa", Icon = "meal.png", Price = 8200m, Subcategory = "Comida rápida", Country = "AR" }
    };

    /// <summary>
    /// Mapping Ids stay at 0, and the pairs use the category and item ids set above.
    /// </summary>
    public static List<MenuItemCategoryMapping> GetMenuItemCategoryMappings() => new()
    {
        new MenuItemCategoryMapping { MenuCategoryId = 1, MenuItemId = 1 },
        new MenuItemCategoryMapping { MenuCategoryId = 2, MenuItemId = 2 },
        new MenuItemCategoryMapping { MenuCategoryId = 3, MenuItemId = 3 },
        new MenuItemCategoryMapping { MenuCategoryId = 4, MenuItemId = 4 }
    };
}
