using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPosMAUI.Data;

namespace RestaurantPosMAUI.Models;

public partial class MenuCategoryModel : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// The icon as an image source; null when there is none.
    /// </summary>
    public string? IconPath => string.IsNullOrWhiteSpace(Icon) ? null : Icon;

    /// <summary>
    /// Stays empty: nothing counts the products of a category.
    /// </summary>
    public string ProductCountLabel { get; set; } = string.Empty;

    [ObservableProperty] private bool _isSelected;

    public static MenuCategoryModel FromEntity(MenuCategory category) => new()
    {
        Id = category.Id,
        Name = category.Name,
        Icon = category.Icon
    };

    /// <summary>
    /// Pickers without a display binding show this.
    /// </summary>
    public override string ToString() => Name;
}
