#pragma warning disable IL2026, IL2072, IL3050, CA1869, CA1416 // Ignore AOT & Trimming warnings
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using System.Collections.ObjectModel;
using MenuItem = RestaurantPosMAUI.Data.MenuItem;

namespace RestaurantPosMAUI.Pages;

/// <summary>
/// Page for managing menu items (CRUD + stock)
/// </summary>
public partial class ManageMenuItemPage : ContentPage
{
	private MenuItem? selectedItem;
	private ObservableCollection<MenuItem> filteredItems;
	
	public ManageMenuItemPage()
	{
		InitializeComponent();
		filteredItems = new ObservableCollection<MenuItem>();
		// Both loaders are async void and are not awaited, so the constructor returns before
		// either finishes. Each one reports its own failures in an alert.
		LoadCategories();
		LoadItems();
	}
	
	/// <summary>
	/// Load all categories from database
	/// </summary>
	private async void LoadCategories()
	{
		try
		{
			var categories = await (App.Database?.GetCategoriesAsync() ?? Task.FromResult(new List<Category>()));
			
			CategoryPicker.Items.Clear();
			FilterCategoryPicker.Items.Clear();
			
			// Only active categories are listed. OnCreateItemClicked repeats this filter to turn
			// the picker index back into a category.
			foreach (var category in categories.Where(c => c.IsActive))
			{
				CategoryPicker.Items.Add(category.Name);
				FilterCategoryPicker.Items.Add(category.Name);
			}
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to load categories: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Load all menu items from database
	/// </summary>
	private async void LoadItems()
	{
		try
		{
			var items = await (App.Database?.GetMenuItemsAsync() ?? Task.FromResult(new List<MenuItem>()));
			
			filteredItems.Clear();
			// OnFilterChanged uses the same ordering, so filtering does not reshuffle the list.
			foreach (var item in items.OrderBy(i => i.CategoryId).ThenBy(i => i.Name))
			{
				filteredItems.Add(item);
			}
			
			// The same collection instance is bound every time. Later Clear and Add calls update
			// the list in place.
			ItemsListView.ItemsSource = filteredItems;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to load items: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Select an item from the list
	/// </summary>
	private async void ItemsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
	{
		if (e.SelectedItem is MenuItem item)
		{
			selectedItem = item;
			
			// Update UI
			ItemDetailsTitle.Text = "EDIT ITEM";
			ItemNameEntry.Text = item.Name;
			ItemDescriptionEntry.Text = item.Description;
			ItemPriceEntry.Text = item.Price.ToString();
			ItemStockEntry.Text = item.Stock.ToString();
			ItemThresholdEntry.Text = item.Threshold.ToString();
			ItemEnabledSwitch.IsToggled = item.IsEnabled;
			ItemImagePathEntry.Text = item.DisplayImage;
			
			// Load product image
			var (imagePath, hasImage) = await (App.Database?.GetProductImageAsync(item.Id) ?? Task.FromResult<(string, bool)>(("", false)));
			if (hasImage && !string.IsNullOrEmpty(imagePath))
			{
				try
				{
					if (File.Exists(imagePath))
					{
						ItemImage.Source = ImageSource.FromFile(imagePath);
						// Keeping the path lets the save and update handlers store the image again
						// through SaveProductImageAsync.
						selectedItem.ImagePath = imagePath;
					}
				}
				catch (Exception imgEx)
				{
					System.Diagnostics.Debug.WriteLine($"Failed to load product image: {imgEx.Message}");
				}
			}
			
			// Save is enabled only once an existing item is selected. Adding a new item turns it
			// off again.
			SaveButton.IsEnabled = true;
		}
	}
	
	/// <summary>
	/// Update button clicked
	/// </summary>
	private async void OnUpdateClicked(object sender, EventArgs e)
	{
		if (selectedItem == null)
			return;
			
		try
		{
			// Validate inputs
			if (string.IsNullOrWhiteSpace(ItemNameEntry.Text))
			{
				await DisplayAlert("Error", "Item name is required", "OK");
				return;
			}
			
			if (!decimal.TryParse(ItemPriceEntry.Text, out decimal price) || price < 0)
			{
				await DisplayAlert("Error", "Valid price is required", "OK");
				return;
			}
			
			if (!int.TryParse(ItemStockEntry.Text, out int stock) || stock < 0)
			{
				await DisplayAlert("Error", "Valid stock quantity is required", "OK");
				return;
			}
			
			// Update item
			selectedItem.Name = ItemNameEntry.Text;
			selectedItem.Description = ItemDescriptionEntry.Text;
			selectedItem.Price = price;
			selectedItem.Stock = stock;
			// On edit the threshold is optional: an empty, invalid or negative value keeps the
			// stored one. Creating an item requires a valid threshold.
			if (int.TryParse(ItemThresholdEntry.Text, out int threshold) && threshold >= 0)
			{
				selectedItem.Threshold = threshold;
			}
			selectedItem.IsEnabled = ItemEnabledSwitch.IsToggled;
			
			await (App.Database?.UpdateMenuItemAsync(selectedItem) ?? Task.FromResult(0));
			
			// Update image if changed
			if (!string.IsNullOrEmpty(selectedItem.ImagePath))
			{
				await (App.Database?.SaveProductImageAsync(selectedItem.Id, selectedItem.ImagePath) ?? Task.FromResult(0));
			}
			
			await DisplayAlert("Success", "Item updated successfully", "OK");
			
			LoadItems();
			ClearForm();
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to update item: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Update stock button clicked
	/// </summary>
	private async void OnUpdateStockClicked(object sender, EventArgs e)
	{
		if (selectedItem == null)
			return;
			
		// Only the stock is validated and written here. Other edits in the form are not saved by
		// this handler.
		if (!int.TryParse(ItemStockEntry.Text, out int newStock) || newStock < 0)
		{
			await DisplayAlert("Error", "Valid stock quantity is required", "OK");
			return;
		}
		
		try
		{
			await (App.Database?.UpdateMenuItemStockAsync(selectedItem.Id, newStock) ?? Task.FromResult(0));
			await DisplayAlert("Success", $"Stock updated to {newStock}", "OK");
			
			LoadItems();
			ClearForm();
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to update stock: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Save button clicked (updates item, update button handles stock)
	/// </summary>
	private async void OnSaveItemClicked(object sender, EventArgs e)
	{
		if (selectedItem == null)
			return;

		if (string.IsNullOrWhiteSpace(ItemNameEntry.Text))
		{
			await DisplayAlert("Error", "Item name is required", "OK");
			return;
		}

		if (!decimal.TryParse(ItemPriceEntry.Text, out decimal price) || price < 0)
		{
			await DisplayAlert("Error", "Valid price is required", "OK");
			return;
		}

		if (!int.TryParse(ItemStockEntry.Text, out int stock) || stock < 0)
		{
			await DisplayAlert("Error", "Valid stock quantity is required", "OK");
			return;
		}

		selectedItem.Name = ItemNameEntry.Text;
		selectedItem.Description = ItemDescriptionEntry.Text;
		selectedItem.Price = price;
		selectedItem.Stock = stock;
		if (int.TryParse(ItemThresholdEntry.Text, out int threshold) && threshold >= 0)
		{
			selectedItem.Threshold = threshold;
		}
		selectedItem.IsEnabled = ItemEnabledSwitch.IsToggled;

		await (App.Database?.UpdateMenuItemAsync(selectedItem) ?? Task.FromResult(0));

		// Update image if changed
		if (!string.IsNullOrEmpty(selectedItem.ImagePath))
		{
			await (App.Database?.SaveProductImageAsync(selectedItem.Id, selectedItem.ImagePath) ?? Task.FromResult(0));
		}

		await DisplayAlert("Success", "Item saved successfully", "OK");

		LoadItems();
		ClearForm();
	}

	/// <summary>
	/// Create item button clicked
	/// </summary>
	private async void OnCreateItemClicked(object sender, EventArgs e)
	{
		// Validate all inputs
		if (string.IsNullOrWhiteSpace(ItemNameEntry.Text))
		{
			await DisplayAlert("Error", "Item name is required", "OK");
			return;
		}

		// SelectedIndex is -1 when nothing is chosen, and the index lookup below needs a valid
		// value.
		if (CategoryPicker.SelectedIndex < 0)
		{
			await DisplayAlert("Error", "Please select a category", "OK");
			return;
		}

		if (!decimal.TryParse(ItemPriceEntry.Text, out decimal price) || price < 0)
		{
			await DisplayAlert("Error", "Valid price is required", "OK");
			return;
		}

		if (!int.TryParse(ItemStockEntry.Text, out int stock) || stock < 0)
		{
			await DisplayAlert("Error", "Valid stock quantity is required", "OK");
			return;
		}

		// Unlike the edit paths, creating an item rejects a missing or negative threshold instead
		// of keeping a default.
		if (!int.TryParse(ItemThresholdEntry.Text, out int thresholdValue) || thresholdValue < 0)
		{
			await DisplayAlert("Error", "Valid threshold is required", "OK");
			return;
		}

		try
		{
			// Get selected category ID (picker lists active categories only)
			var categories = await (App.Database?.GetCategoriesAsync() ?? Task.FromResult(new List<Category>()));
			var activeCategories = categories.Where(c => c.IsActive).ToList();
			// The picker index maps onto this list only because LoadCategories filled the picker
			// with the same IsActive filter in the same order. If the categories change after the
			// picker was filled, the index can point at another category or past the end, which
			// throws into the catch below.
			var selectedCategory = activeCategories[CategoryPicker.SelectedIndex];

			// Generate Item Code (3-char Category Prefix + 5-char Name Abbreviation)
			string categoryPrefix = (selectedCategory.Name ?? "ITM").Length >= 3 ? selectedCategory.Name!.Substring(0, 3).ToUpper() : (selectedCategory.Name ?? "ITM").ToUpper();
			string cleanedName = System.Text.RegularExpressions.Regex.Replace(ItemNameEntry.Text ?? "", "[^A-Za-z]", "").ToUpper();
			// Letters only, uppercased, cut or padded to five. "Iced Latte 2" cleans to
			// "ICEDLATTE" and gives "ICEDL". "Tea" gives "TEAXX", and a name with no letters gives
			// "XXXXX".
			string nameAbbr = cleanedName.Length >= 5 ? cleanedName.Substring(0, 5) : cleanedName.PadRight(5, 'X');
			// The success flag is discarded. Without a database the number is 0, so the suffix
			// becomes "00000".
			var (success, _, nextNumber) = App.Database != null ? await App.Database.GetCategorySerie(selectedCategory.Id) : (false, "", 0);
			// D5 pads to at least five digits but never truncates, so 42 gives "00042" and 123456
			// stays "123456".
			string numberPart = nextNumber.ToString("D5");
			// For example, "DRI" + "ICEDL" + "-" + "00042" gives "DRIICEDL-00042".
			string generatedItemCode = categoryPrefix + nameAbbr + "-" + numberPart;

			// Create new menu item
			var newItem = new MenuItem
			{
				Name = ItemNameEntry.Text,
				Description = ItemDescriptionEntry.Text,
				Price = price,
				Stock = stock,
				Threshold = thresholdValue,
				ItemCode = generatedItemCode,
				CategoryId = (int)selectedCategory.Id,  // Convert long to int
				IsEnabled = ItemEnabledSwitch.IsToggled,
				DisplayImage = ItemImagePathEntry.Text,
				CustomImagePath = ItemImagePathEntry.Text,
				ImageType = "file"
			};

			// Save to database
			await (App.Database?.CreateMenuItemAsync(newItem) ?? Task.FromResult<MenuItem?>(null));

			// Ensure ITEM_CODE custom field exists for this category and sync current value
			_ = App.Database != null ? await App.Database.EnsureItemCodeCustomFieldForCategory(selectedCategory.Id) : 0;
			if (App.Database != null)
			{
				// This must follow the create call, because newItem.Id is read here and the
				// initializer above sets no Id.
				await App.Database.UpsertCustomTextValue(selectedCategory.Id, newItem.Id, "ITEM_CODE", newItem.ItemCode);
			}

			// Save product image
			if (!string.IsNullOrEmpty(ItemImagePathEntry.Text))
			{
				await (App.Database?.SaveProductImageAsync(newItem.Id, ItemImagePathEntry.Text) ?? Task.FromResult(0));
			}

			// The menu item cache is invalidated before LoadItems, so the reload reads the new
			// row.
			if (App.Database != null)
			{
				await App.Database.InvalidateCacheAsync(InvalidationScope.MenuItems);
			}
			await DisplayAlert("Success", "Item created successfully", "OK");

			LoadItems();
			ClearForm();
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to create item: {ex.Message}", "OK");
		}
	}

	/// <summary>
	/// Enable item button clicked (re-enable disabled item from current selection)
	/// </summary>
	private async void OnEnableItemClicked(object sender, EventArgs e)
	{
		if (selectedItem == null)
		{
			await DisplayAlert("Error", "No item selected", "OK");
			return;
		}

		if (selectedItem.IsEnabled)
		{
			await DisplayAlert("Info", "Item is already enabled", "OK");
			return;
		}

		var result = await DisplayAlert("Confirm", $"Enable {selectedItem.Name}?", "Yes", "No");
		if (!result)
			return;

		try
		{
			selectedItem.IsEnabled = true;
			await (App.Database?.UpdateMenuItemAsync(selectedItem) ?? Task.FromResult(0));

			if (App.Database != null)
			{
				await App.Database.InvalidateCacheAsync(InvalidationScope.MenuItems);
			}
			await DisplayAlert("Success", "Item enabled successfully", "OK");
			LoadItems();
			// The form still shows this item, so the switch is set to match the saved state.
			ItemEnabledSwitch.IsToggled = true;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to enable item: {ex.Message}", "OK");
		}
	}

	/// <summary>
	/// S-01: Disable Item button clicked
	/// </summary>
	private async void OnDisableItemClicked(object sender, EventArgs e)
	{
		// Validate item selection before confirmation dialog
		if (selectedItem == null)
		{
			await DisplayAlert("Error", "No item selected", "OK");
			return;
		}
		
		if (!selectedItem.IsEnabled)
		{
			await DisplayAlert("Info", "Item is already disabled", "OK");
			return;
		}
		
		var result = await DisplayAlert("Confirm", $"Disable {selectedItem.Name}?", "Yes", "No");
		if (!result)
			return;
			
		try
		{
			selectedItem.IsEnabled = false;
			await (App.Database?.UpdateMenuItemAsync(selectedItem) ?? Task.FromResult(0));
			
			if (App.Database != null)
			{
				await App.Database.InvalidateCacheAsync(InvalidationScope.MenuItems);
			}
			await DisplayAlert("Success", "Item disabled successfully", "OK");
			
			LoadItems();
			ItemEnabledSwitch.IsToggled = false;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to disable item: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// S-01: Delete button clicked
	/// </summary>
	private async void OnDeleteClicked(object sender, EventArgs e)
	{
		// Validate item selection before confirmation dialog
		if (selectedItem == null)
			return;
			
		// This returns true only for the "Delete" button.
		var result = await DisplayAlert("Confirm Delete", $"Are you sure you want to delete {selectedItem.Name}?", "Delete", "Cancel");
		if (!result)
			return;
			
		try
		{
			await (App.Database?.DeleteMenuItemAsync(selectedItem.Id) ?? Task.FromResult(0));
			
			if (App.Database != null)
			{
				await App.Database.InvalidateCacheAsync(InvalidationScope.MenuItems);
			}
			await DisplayAlert("Success", "Item deleted successfully", "OK");
			
			LoadItems();
			ClearForm();
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to delete item: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// S-01: Edit Image button clicked - Open file picker
	/// </summary>
	private async void OnEditImageClicked(object sender, EventArgs e)
	{
		// Validate item selection before opening file picker
		if (selectedItem == null)
		{
			await DisplayAlert("Error", "No item selected", "OK");
			return;
		}
		
		try
		{
			// Each platform filters in its own terms: a type identifier on iOS, a MIME pattern on
			// Android, and file extensions on Windows.
			var customFileType = new FilePickerFileType(
				new Dictionary<DevicePlatform, IEnumerable<string>>
				{
					{ DevicePlatform.iOS, new[] { "public.image" } },
					{ DevicePlatform.Android, new[] { "image/*" } },
					{ DevicePlatform.WinUI, new[] { ".jpg", ".png", ".gif", ".webp" } },
				});
				
			var options = new PickOptions
			{
				PickerTitle = "Select Product Image",
				FileTypes = customFileType
			};
			
			// PickAsync returns null when the user cancels, and then nothing is changed.
			var result = await FilePicker.Default.PickAsync(options);
			
			if (result != null)
			{
				// Log before saving image
				System.Diagnostics.Debug.WriteLine($"[ManageMenuItemsPage] S-01: Updating product image - Product ID={selectedItem.Id}");
				
				// Save image
				await (App.Database?.SaveProductImageAsync(selectedItem.Id, result.FullPath) ?? Task.FromResult(0));
				
				// Load new image
				ItemImage.Source = ImageSource.FromFile(result.FullPath);
				// Unlike OnPickImageClicked, this stores the image right away for the selected
				// item.
				selectedItem.ImagePath = result.FullPath;
				
				await DisplayAlert("Success", "Image updated successfully", "OK");
			}
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine($"[ManageMenuItemsPage] S-01 ERROR updating image: {ex.Message}");
			await DisplayAlert("Error", $"Failed to update image: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// S-01: Pick Image button clicked
	/// </summary>
	private async void OnPickImageClicked(object sender, EventArgs e)
	{
		try
		{
			var customFileType = new FilePickerFileType(
				new Dictionary<DevicePlatform, IEnumerable<string>>
				{
					{ DevicePlatform.iOS, new[] { "public.image" } },
					{ DevicePlatform.Android, new[] { "image/*" } },
					{ DevicePlatform.WinUI, new[] { ".jpg", ".png", ".gif", ".webp" } },
				});
				
			var options = new PickOptions
			{
				PickerTitle = "Select Product Image",
				FileTypes = customFileType
			};
			
			var result = await FilePicker.Default.PickAsync(options);
			
			if (result != null)
			{
				// This only fills the form. The path is stored when a new item is created, not for
				// an item that is already selected.
				var previousPath = ItemImagePathEntry.Text;
				ItemImagePathEntry.Text = result.FullPath;
				ItemImage.Source = ImageSource.FromFile(result.FullPath);
				System.Diagnostics.Debug.WriteLine($"[RID:{RequestIdAccessor.Current}] [Stage:FilePickerApplied] Previous='{previousPath}' New='{result.FullPath}'");
			}
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to pick image: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Filter changed
	/// </summary>
	private async void OnFilterChanged(object sender, EventArgs e)
	{
		try
		{
			// Every filter change reloads all items and categories from the database.
			var items = await (App.Database?.GetMenuItemsAsync() ?? Task.FromResult(new List<MenuItem>()));
			
			// Filter by name (uses shared toolkit helper)
			var nameFiltered = UiPageHelpers.ApplyNameFilter(items, FilterNameEntry.Text, i => i.Name ?? "");
			
			// Filter by category (uses shared toolkit helper)
			var categories = await (App.Database?.GetCategoriesAsync() ?? Task.FromResult(new List<Category>()));
			var categoryFiltered = UiPageHelpers.ApplyCategoryFilter(nameFiltered, FilterCategoryPicker.SelectedIndex, categories, i => i.CategoryId);
			
			// Update UI
			filteredItems.Clear();
			// This uses the same ordering as LoadItems.
			foreach (var item in categoryFiltered.OrderBy(i => i.CategoryId).ThenBy(i => i.Name))
			{
				filteredItems.Add(item);
			}
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", $"Failed to filter items: {ex.Message}", "OK");
		}
	}
	
	/// <summary>
	/// Add item button clicked
	/// </summary>
	private void OnAddItemClicked(object sender, EventArgs e)
	{
		// With no selection, the update, save, delete, enable and disable handlers do nothing or
		// report an error.
		selectedItem = null;
		ItemDetailsTitle.Text = "ADD NEW ITEM";
		ClearForm();
		SaveButton.IsEnabled = false;
	}
	
	/// <summary>
	/// Clear the form
	/// </summary>
	private void ClearForm()
	{
		ItemDetailsTitle.Text = "ITEM DETAILS";
		ItemNameEntry.Text = "";
		ItemDescriptionEntry.Text = "";
		ItemPriceEntry.Text = "";
		ItemStockEntry.Text = "";
		ItemThresholdEntry.Text = "";
		// New items start out enabled unless the switch is turned off.
		ItemEnabledSwitch.IsToggled = true;
		ItemImageLabel.Text = "Select Image";
		ItemImagePathEntry.Text = "";
	}
}
