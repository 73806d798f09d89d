/*
 * Builds an admin-only screen for managing menu items entirely in code. It has a list area with
 * toolbar, filters and paging on the left, and an editor on the right. Every control is bound by
 * property name to the ManageMenuItemViewModel set as BindingContext. The constructor stores its
 * services, sets the context and replaces Content with the tree from BuildContent. Each time the
 * page appears, a non-admin is sent away before the view model is initialized, and the hardware
 * back button is handed to the view model's GoBackCommand.
 */
using System;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using Microsoft.Maui.Controls;

namespace RestaurantPosMAUI.Pages;

public partial class ManageMenuItemPage : ContentPage
{
    private readonly ManageMenuItemViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public ManageMenuItemPage(ManageMenuItemViewModel viewModel, ISessionService sessionService)
    {
        // BuildContent reads MenuItemTemplate from Resources, and no code here adds it, so this
        // call has to run first; a missing key makes the indexer throw.
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        // Child controls inherit this context, so each string path passed to SetBinding in
        // BuildContent resolves against the view model.
        BindingContext = _viewModel;
        // Assigning Content replaces whatever tree InitializeComponent may have set.
        Content = BuildContent();
    }

    /// <summary>
    /// This runs on every appearance, not just the first, so returning to the page calls
    /// InitializeAsync again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The return after the redirect keeps InitializeAsync from running for a user who is not
        // an admin.
        if (!_sessionService.IsAdmin())
        {
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// The click does nothing unless the current shell is an AppShell.
    /// </summary>
    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        if (Shell.Current is AppShell appShell)
        {
            appShell.ToggleFlyout();
        }
    }
}

public partial class ManageMenuItemPage : ContentPage
{
    private View BuildContent()
    {
        // Toolbar
        var menuButton = new Button { Text = "☰" };
        menuButton.Clicked += OnToggleMenuClicked;

        var newItemButton = new Button { Text = "New item" };
        // With nameof, renaming a view model member fails at compile time instead of leaving a
        // binding that silently resolves to nothing.
        newItemButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.NewItemCommand));

        var reloadButton = new Button { Text = "Reload" };
        reloadButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.ReloadCommand));

        var toolbar = new HorizontalStackLayout { Spacing = 8 };
        toolbar.Children.Add(menuButton);
        toolbar.Children.Add(newItemButton);
        toolbar.Children.Add(reloadButton);

        // Filters
        var searchEntry = new Entry { Placeholder = "Search", WidthRequest = 200 };
        searchEntry.SetBinding(Entry.TextProperty, nameof(ManageMenuItemViewModel.FilterSearchText));

        var filterCategoryPicker = new Picker { Title = "Category", WidthRequest = 200 };
        // The filter picker uses FilterCategories and FilterCategory, which are separate from the
        // editor's Categories and SelectedCategory, so choosing a filter does not change the
        // category of the item being edited.
        filterCategoryPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ManageMenuItemViewModel.FilterCategories));
        filterCategoryPicker.SetBinding(Picker.SelectedItemProperty, nameof(ManageMenuItemViewModel.FilterCategory));

        var clearFiltersButton = new Button { Text = "Clear" };
        clearFiltersButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.ClearFiltersCommand));

        var filters = new HorizontalStackLayout { Spacing = 8 };
        filters.Children.Add(searchEntry);
        filters.Children.Add(filterCategoryPicker);
        filters.Children.Add(clearFiltersButton);

        // Item list
        var itemsView = new CollectionView();
        // The cast throws if the resource is not a DataTemplate.
        itemsView.ItemTemplate = (DataTemplate)Resources["MenuItemTemplate"];
        itemsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(ManageMenuItemViewModel.MenuItems));

        var loadingIndicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ManageMenuItemViewModel.IsLoading));
        // Binding both IsRunning and IsVisible to IsLoading stops and hides the spinner together,
        // so it does not leave an empty but visible control over the list.
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(ManageMenuItemViewModel.IsLoading));

        var placeholderLabel = new Label
        {
            Text = "No menu items",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // The label is placed in the root grid's second column further down, not in the list area.
        placeholderLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ManageMenuItemViewModel.ShowPlaceholder));

        // Paging
        var previousPageButton = new Button { Text = "<" };
        previousPageButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.PreviousPageCommand));

        var pageInfoLabel = new Label { VerticalOptions = LayoutOptions.Center };
        pageInfoLabel.SetBinding(Label.TextProperty, nameof(ManageMenuItemViewModel.PageInfo));

        var nextPageButton = new Button { Text = ">" };
        nextPageButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.NextPageCommand));

        var paging = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
        paging.Children.Add(previousPageButton);
        paging.Children.Add(pageInfoLabel);
        paging.Children.Add(nextPageButton);

        // Toolbar, filters and paging rows size to their content, and the star row gives the list
        // all remaining height.
        var listArea = new Grid
        {
            Padding = 10,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        listArea.Add(toolbar, 0, 0);
        listArea.Add(filters, 0, 1);
        listArea.Add(itemsView, 0, 2);
        // The list and indicator share row 2. Children added later draw on top, so this order
        // puts the spinner over the list.
        listArea.Add(loadingIndicator, 0, 2);
        listArea.Add(paging, 0, 3);

        // Editor
        var editorTitleLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
        editorTitleLabel.SetBinding(Label.TextProperty, nameof(ManageMenuItemViewModel.EditorTitle));

        var nameEntry = new Entry { Placeholder = "Name" };
        nameEntry.SetBinding(Entry.TextProperty, nameof(ManageMenuItemViewModel.EditName));

        var descriptionEditor = new Editor { Placeholder = "Description", HeightRequest = 100 };
        descriptionEditor.SetBinding(Editor.TextProperty, nameof(ManageMenuItemViewModel.EditDescription));

        var iconEntry = new Entry { Placeholder = "Icon" };
        iconEntry.SetBinding(Entry.TextProperty, nameof(ManageMenuItemViewModel.EditIcon));

        var priceEntry = new Entry { Placeholder = "Price", Keyboard = Keyboard.Numeric };
        // The price is bound as text. The numeric keyboard is only a hint and does not block other
        // characters, and the Entry does no parsing.
        priceEntry.SetBinding(Entry.TextProperty, nameof(ManageMenuItemViewModel.EditPriceText));

        var categoryPicker = new Picker { Title = "Category" };
        categoryPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ManageMenuItemViewModel.Categories));
        categoryPicker.SetBinding(Picker.SelectedItemProperty, nameof(ManageMenuItemViewModel.SelectedCategory));

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.CancelEditCommand));

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, nameof(ManageMenuItemViewModel.SaveCommand));

        var editorButtons = new HorizontalStackLayout { Spacing = 8 };
        editorButtons.Children.Add(cancelButton);
        editorButtons.Children.Add(saveButton);

        var editorPanel = new VerticalStackLayout { Padding = 10, Spacing = 8 };
        // The whole editor is shown only while IsEditing is true.
        editorPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(ManageMenuItemViewModel.IsEditing));
        editorPanel.Children.Add(editorTitleLabel);
        editorPanel.Children.Add(nameEntry);
        editorPanel.Children.Add(descriptionEditor);
        editorPanel.Children.Add(iconEntry);
        editorPanel.Children.Add(priceEntry);
        editorPanel.Children.Add(categoryPicker);
        editorPanel.Children.Add(editorButtons);

        // Two star columns split the width evenly between the list and the editor.
        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        root.Add(listArea, 0, 0);
        root.Add(editorPanel, 1, 0);
        // The placeholder shares column 1 with the editor panel and is added after it, so when
        // both are visible it draws on top.
        root.Add(placeholderLabel, 1, 0);

        return root;
    }
}

public partial class ManageMenuItemPage : ContentPage
{
	protected override bool OnBackButtonPressed()
	{
		// The as-cast yields null if the context is not this view model, and the ?. then skips the
		// command.
		var viewModel = BindingContext as ManageMenuItemViewModel;
		viewModel?.GoBackCommand.Execute(null);
		// Returning true consumes the back press in every case, so the platform's default pop
		// never happens, even when no command ran.
		return true;
	}
}
