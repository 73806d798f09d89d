/*
 * Drives a screen for listing, creating, editing and deleting menu categories, loading them
 * through DataBaseService into the bound Categories collection. The New and Edit commands fill the
 * editor fields and the id being edited. SaveAsync builds a MenuCategory from those fields. Save
 * and Delete report failures in an alert and otherwise show a toast and reload the list. IsLoading
 * is raised around each database call.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;

namespace RestaurantPosMAUI.ViewModels;

public partial class ManageCategoryViewModel : ObservableObject
{
    private readonly DataBaseService _dataBaseService;

    /// <summary>
    /// Derived from IsEditing; the attribute on _isEditing raises its change notification whenever
    /// editing starts or stops.
    /// </summary>
    public bool ShowPlaceholder => !IsEditing;
    public ObservableCollection<MenuCategoryModel> Categories { get; } = new();

    [ObservableProperty] private MenuCategoryModel? _selectedCategory;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowPlaceholder))] private bool _isEditing;

    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editIcon = "meal.png";
    [ObservableProperty] private string _editorTitle = "Nueva categoría";

    private bool _isInitialized;
    /// <summary>
    /// Zero while creating a new category, otherwise the Id of the category being edited; SaveAsync
    /// copies it into the saved entity.
    /// </summary>
    private int _editingId;

    public ManageCategoryViewModel(DataBaseService dataBaseService)
    {
        _dataBaseService = dataBaseService;
    }

    public async ValueTask InitializeAsync()
    {
        // Runs the first load only once; Save and Delete clear the flag first to force a reload.
        if (_isInitialized) return;
        _isInitialized = true;
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        IsLoading = true;
        try
        {
            // Clearing before the fetch means a failed fetch leaves the list empty, while finally
            // still resets IsLoading.
            Categories.Clear();
            foreach (var entity in await _dataBaseService.GetMenuCategoriesAsync())
                Categories.Add(MenuCategoryModel.FromEntity(entity));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewCategory()
    {
        _editingId = 0;
        EditorTitle = "Nueva categoría";
        EditName = string.Empty;
        EditIcon = "meal.png";
        SelectedCategory = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditCategory(MenuCategoryModel? category)
    {
        if (category is null) return;
        _editingId = category.Id;
        SelectedCategory = category;
        EditorTitle = "Editar categoría";
        EditName = category.Name;
        EditIcon = category.Icon;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        SelectedCategory = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var category = new MenuCategory
        {
            Id = _editingId,
            Name = EditName.Trim(),
            Icon = string.IsNullOrWhiteSpace(EditIcon) ? "meal.png" : EditIcon.Trim()
        };

        IsLoading = true;
        try
        {
            var error = await _dataBaseService.SaveCategoryAsync(category);
            // An empty or null result means success; on error the editor stays open with the
            // user's input.
            if (!string.IsNullOrEmpty(error))
            {
                await Shell.Current.DisplayAlert("Error", error, "Ok");
                return;
            }
            await Toast.Make("Categoría guardada").Show();
            IsEditing = false;
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(MenuCategoryModel? category)
    {
        if (category is null) return;

        var confirmed = await Shell.Current.DisplayAlert(
            "Eliminar categoría",
            $"¿Eliminar \"{category.Name}\"?",
            "Sí", "No");
        if (!confirmed) return;

        IsLoading = true;
        try
        {
            var error = await _dataBaseService.DeleteCategoryAsync(category.Id);
            if (!string.IsNullOrEmpty(error))
            {
                await Shell.Current.DisplayAlert("Error", error, "Ok");
                return;
            }
            await Toast.Make("Categoría eliminada").Show();
            // Closes the editor only when the deleted category is the one selected for editing.
            if (SelectedCategory?.Id == category.Id) IsEditing = false;
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }
}
