/*
 * Lists, filters, pages, creates, edits and deletes menu items through DataBaseService.
 * InitializeAsync runs once and calls ReloadAsync, which rebuilds both category lists and then
 * loads a page. Filter changes, paging commands, saves and deletes all end in LoadPageAsync, which
 * replaces the contents of MenuItems with one page of results. A generation counter drops results
 * from loads that a later load has overtaken. A suppression flag stops filter values set by code
 * from starting extra loads, and the editor fields hold a draft that is separate from the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using MenuItem = RestaurantPosMAUI.Data.MenuItem;

namespace RestaurantPosMAUI.ViewModels;

public partial class ManageMenuItemViewModel : ObservableObject
{
    private readonly DataBaseService _dataBaseService;
    /// <summary>
    /// Set by InitializeAsync so that later calls do nothing; SaveAsync clears it to force a full
    /// reload.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// While true, the filter change handlers skip their load, so code that sets several filter
    /// values starts at most the one load it runs itself afterwards.
    /// </summary>
    private bool _suppressFilterReload;
    /// <summary>
    /// Id given to the saved item: 0 after NewItem, which means a new item, or the edited item's Id
    /// after EditItemAsync.
    /// </summary>
    private int _editingItemId;
    /// <summary>
    /// Raised at the start of each LoadPageAsync; after each await, a load whose number no longer
    /// matches this value discards its result.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Number of ApplyFiltersAsync calls still running; IsLoading is cleared only when it falls
    /// back to zero.
    /// </summary>
    private int _pendingFilterLoads;
    private const int DefaultPageSize = 9;

    public ManageMenuItemViewModel(DataBaseService dataBaseService)
    {
        _dataBaseService = dataBaseService;
    }

    public ObservableCollection<MenuItem> MenuItems { get; } = new();
    public ObservableCollection<MenuCategoryModel> Categories { get; } = new();
    public ObservableCollection<MenuCategoryModel> FilterCategories { get; } = new();

    [ObservableProperty]
    private MenuItem? _selectedItem;

    [ObservableProperty]
    private MenuCategoryModel? _selectedCategory;

    [ObservableProperty]
    private MenuCategoryModel? _filterCategory;

    [ObservableProperty]
    private string _filterSearchText = string.Empty;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editDescription = string.Empty;

    [ObservableProperty]
    private string _editIcon = "meal.png";

    [ObservableProperty]
    private string _editPriceText = "0";

    [ObservableProperty]
    private string _editorTitle = "Nuevo producto";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private bool _isEditing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageInfo))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _currentPage = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageInfo))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _totalPages;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageInfo))]
    private int _totalCount;

    public bool ShowPlaceholder => !IsEditing;
    /// <summary>
    /// With no pages it shows the empty text; otherwise, for example, page 2 of 3 with 20 items
    /// gives "Página 2 de 3 (20)".
    /// </summary>
    public string PageInfo => TotalPages == 0
        ? "Sin productos"
        : $"Página {CurrentPage} de {TotalPages} ({TotalCount})";

    public async ValueTask InitializeAsync()
    {
        if (_isInitialized) return;
        _isInitialized = true;
        CurrentPage = 1;
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        IsLoading = true;
        try
        {
            Categories.Clear();
            FilterCategories.Clear();

            var categories = await _dataBaseService.GetMenuCategoriesAsync();
            // The flag is raised before FilterCategory is assigned below, so
            // OnFilterCategoryChanged does not start a second load alongside the one at the end of
            // this method.
            _suppressFilterReload = true;
            // Id 0 stands for all categories, because LoadPageAsync sends no category filter for
            // an Id that is not above zero.
            FilterCategories.Add(new MenuCategoryModel { Id = 0, Name = "Todas las categorías" });
            foreach (var cat in categories)
            {
                // The same model instance goes into both lists.
                var model = MenuCategoryModel.FromEntity(cat);
                Categories.Add(model);
                FilterCategories.Add(model);
            }

            if (Categories.Count > 0 && SelectedCategory == null)
                SelectedCategory = Categories[0];

            // Index 0 always exists here because the all-categories entry was just added.
            if (FilterCategory == null)
                FilterCategory = FilterCategories[0];
            _suppressFilterReload = false;

            await LoadPageAsync(resetSelection: false);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        _suppressFilterReload = true;
        FilterSearchText = string.Empty;
        FilterCategory = FilterCategories.FirstOrDefault();
        _suppressFilterReload = false;

        CurrentPage = 1;
        await ApplyFiltersAsync();
    }

    partial void OnFilterCategoryChanged(MenuCategoryModel? value)
    {
        // A null value starts no load. Any real change returns to page 1, because the old page
        // number may not exist under the new filter.
        if (_suppressFilterReload || value == null) return;
        CurrentPage = 1;
        _ = ApplyFiltersAsync();
    }

    partial void OnFilterSearchTextChanged(string value)
    {
        // Every keystroke starts a fire-and-forget load; the generation check in LoadPageAsync
        // keeps only the newest result.
        if (_suppressFilterReload) return;
        CurrentPage = 1;
        _ = ApplyFiltersAsync();
    }

    private async Task ApplyFiltersAsync()
    {
        IsLoading = true;
        Interlocked.Increment(ref _pendingFilterLoads);
        try
        {
            await LoadPageAsync(resetSelection: true);
        }
        finally
        {
            // Loads started by quick typing overlap; loading ends with the last of them.
            if (Interlocked.Decrement(ref _pendingFilterLoads) == 0)
                IsLoading = false;
        }
    }

    /// <summary>
    /// This method does not set IsLoading itself; its callers do.
    /// </summary>
    private async Task LoadPageAsync(bool resetSelection = true)
    {
        // A later load takes over: an earlier one that ends after it shows nothing.
        var generation = Interlocked.Increment(ref _loadGeneration);

        // A filter that is null or the all-categories entry (Id 0) becomes null, which means no
        // category filter.
        var categoryId = FilterCategory?.Id > 0 ? FilterCategory.Id : (int?)null;
        var result = await _dataBaseService.GetMenuItemsFilteredPagedAsync(
            CurrentPage,
            DefaultPageSize,
            FilterSearchText,
            categoryId);
        if (generation != _loadGeneration)
            return;

        TotalCount = result.TotalCount;
        // When items exist, the page count is at least 1; for example, TotalCount 5 with
        // TotalPages reported as 0 gives 1. With no items, the reported count is used as it is.
        TotalPages = Math.Max(result.TotalPages, result.TotalCount != 0 ? 1 : 0);

        // A page past the end is clamped and fetched again. For example, deleting the only item on
        // page 3 of 3 leaves 2 pages, so page 2 is loaded and then checked again for staleness.
        if (TotalPages > 0 && CurrentPage > TotalPages)
        {
            CurrentPage = TotalPages;
            result = await _dataBaseService.GetMenuItemsFilteredPagedAsync(
                CurrentPage,
                DefaultPageSize,
                FilterSearchText,
                categoryId);
            if (generation != _loadGeneration)
                return;
            TotalCount = result.TotalCount;
            TotalPages = Math.Max(result.TotalPages, result.TotalCount != 0 ? 1 : 0);
        }

        // The existing collection is refilled rather than replaced, so bindings keep the same
        // instance.
        MenuItems.Clear();
        foreach (var item in result.Items)
            MenuItems.Add(item);

        // The generated setters notify only when a value changes, so these calls refresh the
        // command states and the page text even when nothing changed.
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PageInfo));
    }

    [RelayCommand]
    private void NewItem()
    {
        _editingItemId = 0;
        EditorTitle = "Nuevo producto";
        EditName = string.Empty;
        EditDescription = string.Empty;
        EditIcon = "meal.png";
        EditPriceText = "0";
        if (Categories.Count > 0)
            SelectedCategory = Categories[0];
        SelectedItem = null;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task EditItemAsync(MenuItem? item)
    {
        if (item == null) return;

        _editingItemId = item.Id;
        SelectedItem = item;
        EditorTitle = "Editar producto";
        EditName = item.Name;
        EditDescription = item.Description;
        EditIcon = item.Icon;
        // The price is formatted with the current culture, so it may show a comma; SaveAsync
        // accepts either a comma or a dot.
        EditPriceText = item.Price.ToString("0.00");

        // The category is fetched from the database. If no loaded category matches, the first
        // category is used, or null when the list is empty.
        var categoryId = await _dataBaseService.GetCategoryIdForMenuItemAsync(item.Id);
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories.FirstOrDefault();
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        SelectedItem = null;
    }

    /// <summary>
    /// The page is a flyout root, so back leads to the home page.
    /// </summary>
    [RelayCommand]
    private Task GoBackAsync() => Shell.Current.GoToAsync("//MainPage");

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Commas become dots before parsing with the invariant culture, so "12,50" and "12.50"
        // both give 12.50.
        if (!decimal.TryParse(EditPriceText.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var price))
        {
            await Shell.Current.DisplayAlert("Precio inválido", "Ingresá un precio válido.", "Ok");
            return;
        }

        var menuItem = new MenuItem
        {
            Id = _editingItemId,
            Name = EditName.Trim(),
            Description = EditDescription.Trim(),
            Icon = string.IsNullOrWhiteSpace(EditIcon) ? "meal.png" : EditIcon.Trim(),
            Price = price
        };

        // When no category is selected, 0 is sent.
        var categoryId = SelectedCategory?.Id ?? 0;

        IsLoading = true;
        try
        {
            var error = await _dataBaseService.SaveMenuItemAsync(menuItem, categoryId);
            // A null or empty result means the save succeeded; any other text is shown as the
            // error.
            if (!string.IsNullOrEmpty(error))
            {
                await Shell.Current.DisplayAlert("Error", error, "Ok");
                return;
            }

            await Toast.Make("Producto guardado").Show();
            IsEditing = false;
            // Clearing the flag lets InitializeAsync run again, which returns to page 1 and
            // rebuilds the categories and the list.
            _isInitialized = false;
            await InitializeAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(MenuItem? item)
    {
        if (item == null) return;

        var confirm = await Shell.Current.DisplayAlert(
            "Eliminar producto",
            $"¿Eliminar \"{item.Name}\"?",
            "Sí", "No");

        if (!confirm) return;

        IsLoading = true;
        try
        {
            var error = await _dataBaseService.DeleteMenuItemAsync(item.Id);
            if (!string.IsNullOrEmpty(error))
            {
                await Shell.Current.DisplayAlert("Error", error, "Ok");
                return;
            }

            await Toast.Make("Producto eliminado").Show();

            // The editor closes only when the deleted item is the one being edited.
            if (SelectedItem?.Id == item.Id)
                IsEditing = false;

            // The same page is reloaded; LoadPageAsync moves back a page if this one is now past
            // the end.
            await LoadPageAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPageAsync()
    {
        if (!CanGoPrevious()) return;
        // The page number changes before the load, so LoadPageAsync fetches the new page.
        CurrentPage--;
        IsLoading = true;
        try
        {
            await LoadPageAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPageAsync()
    {
        if (!CanGoNext()) return;
        CurrentPage++;
        IsLoading = true;
        try
        {
            await LoadPageAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both checks are false while loading; changes to IsLoading, CurrentPage and TotalPages
    /// re-evaluate them through the NotifyCanExecuteChangedFor attributes.
    /// </summary>
    private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;
    private bool CanGoNext() => TotalPages > 0 && CurrentPage < TotalPages && !IsLoading;
}
