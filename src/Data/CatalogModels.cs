/*
 * SQLite-net tables for the menu catalogue: categories, items and the rows that link them. Every
 * table has an auto-increment Id. Properties marked Ignore are computed from stored fields and get
 * no column. An item belongs to a category only through a MenuItemCategoryMapping row, not through
 * a field of its own.
 */
using SQLite;
namespace RestaurantPosMAUI.Data;

public class MenuCategory
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
}

public class MenuItem
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Barcode { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Local copy of ImageUrl, written by the image cache after seeding.
    /// </summary>
    public string? ImagePath { get; set; }
    public string? Brand { get; set; }
    public string? Presentation { get; set; }
    public double? CapacityValue { get; set; }
    public string? CapacityUnit { get; set; }
    public string? CapacityLabel { get; set; }
    public string? Subcategory { get; set; }
    public string? Country { get; set; }

    /// <summary>
    /// Id 42 gives "SKU-00042". An unsaved item with Id 0 has no SKU label.
    /// </summary>
    [Ignore]
    public string? SkuLabel => Id > 0 ? $"SKU-{Id:D5}" : null;

    /// <summary>
    /// The cached file first, then the remote image, then the icon.
    /// </summary>
    [Ignore]
    public string DisplayImage =>
        !string.IsNullOrWhiteSpace(ImagePath) ? ImagePath
        : !string.IsNullOrWhiteSpace(ImageUrl) ? ImageUrl
        : Icon;

    /// <summary>
    /// False only when neither image source is set, which is exactly when DisplayImage falls back
    /// to Icon.
    /// </summary>
    [Ignore]
    public bool HasProductImage => !string.IsNullOrWhiteSpace(ImagePath) || !string.IsNullOrWhiteSpace(ImageUrl);
}

/// <summary>
/// Each row pairs one category id with one item id. Several rows can place one item under several
/// categories.
/// </summary>
public class MenuItemCategoryMapping
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int MenuCategoryId { get; set; }
    public int MenuItemId { get; set; }
}
