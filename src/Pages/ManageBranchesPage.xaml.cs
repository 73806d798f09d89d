/*
 * Builds a branch-management screen in code and binds every control to a ManageBranchesViewModel
 * set as the page's BindingContext. InitializeComponent lays out a two-column grid: the branch
 * list with a header on the left, and a fixed-width editor on the right. Small static factory
 * helpers give labels, buttons, cards, entries and switch rows a consistent look. When the page
 * appears, it sends users who are not admins back to the main route. For admins, it asks the view
 * model to load its data. Each row in the list routes its Edit and Activate/Deactivate taps to
 * commands on the page's view model.
 */
using System.ComponentModel;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
namespace RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using System;
[Microsoft.Maui.Controls.Xaml.XamlFilePath("Pages\\ManageBranchesPage.xaml")]
public partial class ManageBranchesPage : Microsoft.Maui.Controls.ContentPage
{
	private readonly ManageBranchesViewModel _viewModel;
	private readonly ISessionService _sessionService;
	/// <summary>
	/// InitializeComponent builds the controls and their bindings before the view model becomes the
	/// BindingContext. The bindings resolve once BindingContext is assigned below.
	/// </summary>
	public ManageBranchesPage(ManageBranchesViewModel viewModel, ISessionService sessionService)
	{
		this.InitializeComponent();
		this._viewModel = viewModel;
		this._sessionService = sessionService;
		base.BindingContext = _viewModel;
	}
	/// <summary>
	/// This runs each time the page is shown, so the admin check and InitializeAsync repeat on
	/// every visit, not just the first.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (!_sessionService.IsAdmin())
		{
			// The "//" prefix makes this an absolute Shell route. Returning right after it means a
			// non-admin never triggers InitializeAsync.
			await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//MainPage");
			return;
		}
		await _viewModel.InitializeAsync();
	}
	/// <summary>
	/// This does nothing unless the current Shell is an AppShell.
	/// </summary>
	private void OnToggleMenuClicked(object sender, EventArgs e)
	{
		if (Microsoft.Maui.Controls.Shell.Current is AppShell appShell)
		{
			appShell.ToggleFlyout();
		}
	}
}

public partial class ManageBranchesPage : ContentPage
{
    /// <summary>
    /// This is assigned to the page itself. Nothing else in this class reads it.
    /// </summary>
    private ContentPage BranchesPageRoot;

    /// <summary>
    /// Resources are looked up once, as the controls are built. A missing key gives null, not an
    /// error. Several controls share one grid cell and are layered by visibility. The
    /// ActivityIndicator is added after the CollectionView, so it draws over the list while
    /// IsLoading is true. The editor's placeholder and its scrolling form overlap in one cell, and
    /// ShowPlaceholder and IsEditing decide which one shows. The right column is fixed at 380
    /// units, and the list column takes the remaining width.
    /// </summary>
    private void InitializeComponent()
    {
        BranchesPageRoot = this;
        Shell.SetNavBarIsVisible(this, false);
        SetValue(BackgroundColorProperty, FindResource("PageBackground"));

        var invertBool = FindResource("InvertBool") as IValueConverter;

        var rootGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(380))
            },
            ColumnSpacing = 16,
            Padding = new Thickness(16)
        };

        // Left side: header and branch list
        var listArea = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 16
        };
        Grid.SetColumn(listArea, 0);

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        Grid.SetRow(header, 0);

        var menuButton = new Button
        {
            Text = "☰",
            TextColor = Colors.White,
            FontSize = 18,
            CornerRadius = 12,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = new Thickness(0),
            VerticalOptions = LayoutOptions.Center
        };
        menuButton.SetValue(VisualElement.BackgroundColorProperty, FindResource("Primary"));
        menuButton.Clicked += OnToggleMenuClicked;
        Grid.SetColumn(menuButton, 0);
        header.Children.Add(menuButton);

        var titleStack = new VerticalStackLayout { Spacing = 2 };
        Grid.SetColumn(titleStack, 1);
        titleStack.Children.Add(CreateLabel("Administración · Sucursales", 24, "PrimaryText", "PoppinsBold"));
        titleStack.Children.Add(CreateLabel("Gestión de sucursales de la empresa", 13, "SecondaryText"));
        header.Children.Add(titleStack);

        var newButton = CreateActionButton("Nueva", "NewBranchCommand", "Primary", 44, invertBool);
        newButton.Padding = new Thickness(18, 0);
        Grid.SetColumn(newButton, 2);
        header.Children.Add(newButton);

        var reloadButton = CreateActionButton("Recargar", "ReloadCommand", "Secondary", 44, invertBool);
        reloadButton.Padding = new Thickness(18, 0);
        Grid.SetColumn(reloadButton, 3);
        header.Children.Add(reloadButton);

        listArea.Children.Add(header);

        var listCard = CreateCard(12);
        Grid.SetRow(listCard, 1);

        var listGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        var errorLabel = new Label
        {
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8)
        };
        errorLabel.SetBinding(Label.TextProperty, new Binding("LoadError"));
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasLoadError"));
        errorLabel.SetValue(Label.TextColorProperty, FindResource("Danger"));
        Grid.SetRow(errorLabel, 0);
        listGrid.Children.Add(errorLabel);

        var listHost = new Grid();
        Grid.SetRow(listHost, 1);

        var emptyView = new VerticalStackLayout
        {
            Padding = new Thickness(24),
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center
        };
        var emptyTitle = CreateLabel("Sin sucursales", 16, "PrimaryText", "PoppinsBold");
        emptyTitle.HorizontalTextAlignment = TextAlignment.Center;
        emptyView.Children.Add(emptyTitle);
        var emptyHint = CreateLabel("Creá la primera sucursal con el botón Nueva", 13, "SecondaryText");
        emptyHint.HorizontalTextAlignment = TextAlignment.Center;
        emptyView.Children.Add(emptyHint);

        var branchesView = new CollectionView
        {
            EmptyView = emptyView,
            ItemTemplate = LoadDataTemplate()
        };
        branchesView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Branches"));
        listHost.Children.Add(branchesView);

        var loadingIndicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsLoading"));
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLoading"));
        loadingIndicator.SetValue(ActivityIndicator.ColorProperty, FindResource("Primary"));
        listHost.Children.Add(loadingIndicator);

        listGrid.Children.Add(listHost);
        listCard.Content = listGrid;
        listArea.Children.Add(listCard);
        rootGrid.Children.Add(listArea);

        // Right side: branch editor
        var editorCard = CreateCard(20);
        Grid.SetColumn(editorCard, 1);

        var editorHost = new Grid();

        var placeholder = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 8
        };
        placeholder.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowPlaceholder"));
        var placeholderTitle = CreateLabel("Editor de sucursal", 18, "PrimaryText", "PoppinsBold");
        placeholderTitle.HorizontalTextAlignment = TextAlignment.Center;
        placeholder.Children.Add(placeholderTitle);
        var placeholderHint = CreateLabel("Elegí Nueva o Editar para comenzar", 13, "SecondaryText");
        placeholderHint.HorizontalTextAlignment = TextAlignment.Center;
        placeholder.Children.Add(placeholderHint);
        editorHost.Children.Add(placeholder);

        var editorScroll = new ScrollView();
        editorScroll.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

        var editorStack = new VerticalStackLayout { Spacing = 14 };

        var editorTitle = new Label
        {
            FontFamily = "PoppinsBold",
            FontSize = 18
        };
        editorTitle.SetBinding(Label.TextProperty, new Binding("EditorTitle"));
        editorTitle.SetValue(Label.TextColorProperty, FindResource("PrimaryText"));
        editorStack.Children.Add(editorTitle);

        editorStack.Children.Add(CreateLabel("Nombre", 12, "SecondaryText"));
        editorStack.Children.Add(CreateInputBorder(CreateEntry("EditName", "Ej: Sucursal Centro")));

        editorStack.Children.Add(CreateLabel("Dirección", 12, "SecondaryText"));
        editorStack.Children.Add(CreateInputBorder(CreateEntry("EditAddress", "Av. Principal 123")));

        editorStack.Children.Add(CreateLabel("Teléfono", 12, "SecondaryText"));
        var phoneEntry = CreateEntry("EditPhone", "01234-567890");
        phoneEntry.Keyboard = Keyboard.Telephone;
        editorStack.Children.Add(CreateInputBorder(phoneEntry));

        editorStack.Children.Add(CreateSwitchRow("Sucursal principal", "Solo puede haber una principal", "EditIsMain"));

        var activeRow = CreateSwitchRow("Sucursal activa", "Desactivar en lugar de eliminar", "EditActive");
        activeRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanToggleActive"));
        editorStack.Children.Add(activeRow);

        var actionsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var cancelButton = CreateActionButton("Cancelar", "CancelEditCommand", "Secondary", 48, invertBool);
        actionsGrid.Children.Add(cancelButton);

        var saveButton = CreateActionButton("Guardar", "SaveCommand", "Primary", 48, invertBool);
        Grid.SetColumn(saveButton, 1);
        actionsGrid.Children.Add(saveButton);

        editorStack.Children.Add(actionsGrid);

        var savingIndicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center
        };
        savingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsSaving"));
        savingIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSaving"));
        savingIndicator.SetValue(ActivityIndicator.ColorProperty, FindResource("Primary"));
        editorStack.Children.Add(savingIndicator);

        editorScroll.Content = editorStack;
        editorHost.Children.Add(editorScroll);
        editorCard.Content = editorHost;
        rootGrid.Children.Add(editorCard);

        Content = rootGrid;
    }

    /// <summary>
    /// This returns null when Application.Current is null or the key is not in the
    /// application-level Resources. Only that top-level dictionary is searched, so resources that
    /// exist only on this page are not found.
    /// </summary>
    private static object FindResource(string key)
    {
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// The color comes from a resource key rather than a Color value, so a theme can change it. The
    /// font family is set only when a family is passed, leaving the default otherwise.
    /// </summary>
    private static Label CreateLabel(string text, double fontSize, string colorKey, string fontFamily = null)
    {
        var label = new Label
        {
            Text = text,
            FontSize = fontSize
        };
        if (fontFamily != null)
        {
            label.FontFamily = fontFamily;
        }
        // If the key is missing, this sets TextColor to null rather than leaving the default color
        // untouched.
        label.SetValue(Label.TextColorProperty, FindResource(colorKey));
        return label;
    }

    /// <summary>
    /// Used for the header's Nueva/Recargar buttons and the editor's Cancelar/Guardar buttons. Each
    /// gets its command from the view model through a binding path such as "SaveCommand".
    /// </summary>
    private static Button CreateActionButton(string text, string commandPath, string colorKey, double height, IValueConverter invertBool)
    {
        var button = new Button
        {
            Text = text,
            TextColor = Colors.White,
            FontFamily = "PoppinsBold",
            CornerRadius = 12,
            HeightRequest = height
        };
        button.SetBinding(Button.CommandProperty, new Binding(commandPath));
        // Enabled state is bound to IsSaving through the supplied InvertBool converter, so all
        // four of these buttons share one rule tied to the save state. The per-row buttons in the
        // list template do not have this binding.
        button.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsSaving", converter: invertBool));
        button.SetValue(VisualElement.BackgroundColorProperty, FindResource(colorKey));
        return button;
    }

    /// <summary>
    /// Gives the list and the editor the same bordered, rounded look. Only the inner padding
    /// differs: 12 for the list and 20 for the editor.
    /// </summary>
    private static Border CreateCard(double padding)
    {
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(padding),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) }
        };
        border.SetValue(VisualElement.BackgroundColorProperty, FindResource("CardBackground"));
        border.SetValue(Border.StrokeProperty, FindResource("BorderColor"));
        return border;
    }

    private static Entry CreateEntry(string path, string placeholder)
    {
        var entry = new Entry
        {
            FontFamily = "PoppinsRegular",
            FontSize = 15,
            Placeholder = placeholder
        };
        // The binding mode is not set here, so it is the Entry default for Text. Edits flow back
        // to properties like EditName on the view model.
        entry.SetBinding(Entry.TextProperty, new Binding(path));
        entry.SetValue(Entry.TextColorProperty, FindResource("PrimaryText"));
        return entry;
    }

    /// <summary>
    /// Wraps an entry in a rounded frame. The frame's background matches the page, which sets the
    /// field apart from the card around it.
    /// </summary>
    private static Border CreateInputBorder(Entry entry)
    {
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12, 4),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = entry
        };
        border.SetValue(VisualElement.BackgroundColorProperty, FindResource("PageBackground"));
        border.SetValue(Border.StrokeProperty, FindResource("BorderColor"));
        return border;
    }

    /// <summary>
    /// The text stays in the star column and the switch in the auto column, so long hint text wraps
    /// without pushing the switch out of view.
    /// </summary>
    private static Grid CreateSwitchRow(string title, string hint, string togglePath)
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12
        };

        var texts = new VerticalStackLayout { Spacing = 2 };
        texts.Children.Add(CreateLabel(title, 14, "PrimaryText", "PoppinsBold"));
        texts.Children.Add(CreateLabel(hint, 11, "SecondaryText"));
        row.Children.Add(texts);

        var toggle = new Switch
        {
            VerticalOptions = LayoutOptions.Center
        };
        // Bound to a view model property such as EditIsMain or EditActive, so toggling the switch
        // updates the edit state directly.
        toggle.SetBinding(Switch.IsToggledProperty, new Binding(togglePath));
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);

        return row;
    }
}

public partial class ManageBranchesPage : ContentPage
{
    /// <summary>
    /// A new visual tree is created for each item the CollectionView needs. Inside each tree, the
    /// BindingContext is a BranchItemModel, not the view model.
    /// </summary>
    private DataTemplate LoadDataTemplate() =>
        new DataTemplate(() =>
        {
            // This casts the resource to Color, unlike the page helpers, which pass the raw
            // resource object to SetValue.
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(14),
                BackgroundColor = (Color)FindResource("PageBackground"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            card.SetValue(Border.StrokeProperty, FindResource("BorderColor"));

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnSpacing = 8,
                RowSpacing = 4
            };

            var nameRow = new HorizontalStackLayout { Spacing = 8 };
            nameRow.SetValue(Grid.RowProperty, 0);
            nameRow.SetValue(Grid.ColumnProperty, 0);

            var nameLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 16,
                TextColor = (Color)FindResource("PrimaryText"),
                VerticalOptions = LayoutOptions.Center
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(BranchItemModel.Name));
            nameRow.Children.Add(nameLabel);

            var mainBadge = new Border
            {
                Padding = new Thickness(8, 2),
                BackgroundColor = new Color(224, 242, 241),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
            };
            // IsMain drives the visibility directly. The "Inactiva" badge below uses the inverted
            // Active instead.
            mainBadge.SetBinding(Border.IsVisibleProperty, nameof(BranchItemModel.IsMain));
            mainBadge.Content = new Label
            {
                Text = "Principal",
                TextColor = (Color)FindResource("Primary"),
                FontSize = 11,
                FontFamily = "PoppinsBold"
            };
            nameRow.Children.Add(mainBadge);

            var statusBadge = new Border
            {
                Padding = new Thickness(8, 2),
                BackgroundColor = new Color(254, 226, 226),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
            };
            statusBadge.SetBinding(Border.IsVisibleProperty, new Binding(nameof(BranchItemModel.Active), converter: (IValueConverter)FindResource("InvertBool")));
            statusBadge.Content = new Label
            {
                Text = "Inactiva",
                TextColor = (Color)FindResource("Danger"),
                FontSize = 11,
                FontFamily = "PoppinsBold"
            };
            nameRow.Children.Add(statusBadge);

            grid.Children.Add(nameRow);

            // The summary spans all four columns in row 1, so it runs under the buttons rather
            // than stopping beside them.
            var summaryLabel = new Label { FontSize = 12, TextColor = (Color)FindResource("SecondaryText") };
            summaryLabel.SetBinding(Label.TextProperty, nameof(BranchItemModel.Summary));
            summaryLabel.SetValue(Grid.RowProperty, 1);
            summaryLabel.SetValue(Grid.ColumnProperty, 0);
            summaryLabel.SetValue(Grid.ColumnSpanProperty, 4);
            grid.Children.Add(summaryLabel);

            var editButton = new Button
            {
                Text = "Editar",
                BackgroundColor = (Color)FindResource("Primary"),
                TextColor = Colors.White,
                FontSize = 12,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(12, 0)
            };
            editButton.SetValue(Grid.RowProperty, 0);
            editButton.SetValue(Grid.ColumnProperty, 1);
            // Setting the source to the page lets the binding reach the page's BindingContext,
            // which is the view model. The item template's own context is a BranchItemModel, so a
            // plain path like "EditBranchCommand" would not resolve there.
            editButton.SetBinding(Button.CommandProperty, new Binding(
                "BindingContext.EditBranchCommand",
                source: this));
            // The "." path passes the row's BranchItemModel itself as the command argument.
            editButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(editButton);

            var deactivateButton = new Button
            {
                Text = "Desactivar",
                BackgroundColor = (Color)FindResource("Danger"),
                TextColor = Colors.White,
                FontSize = 12,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(12, 0)
            };
            deactivateButton.SetValue(Grid.RowProperty, 0);
            deactivateButton.SetValue(Grid.ColumnProperty, 2);
            // Deactivate and Activate both sit in column 2. Visibility comes from Active and from
            // Active through InvertBool, and both buttons call the same ToggleActiveCommand with
            // the row item.
            deactivateButton.SetBinding(Button.IsVisibleProperty, nameof(BranchItemModel.Active));
            deactivateButton.SetBinding(Button.CommandProperty, new Binding(
                "BindingContext.ToggleActiveCommand",
                source: this));
            deactivateButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(deactivateButton);

            var activateButton = new Button
            {
                Text = "Activar",
                BackgroundColor = (Color)FindResource("Secondary"),
                TextColor = Colors.White,
                FontSize = 12,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(12, 0)
            };
            activateButton.SetValue(Grid.RowProperty, 0);
            activateButton.SetValue(Grid.ColumnProperty, 2);
            activateButton.SetBinding(Button.IsVisibleProperty, new Binding(nameof(BranchItemModel.Active), converter: (IValueConverter)FindResource("InvertBool")));
            activateButton.SetBinding(Button.CommandProperty, new Binding(
                "BindingContext.ToggleActiveCommand",
                source: this));
            activateButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(activateButton);

            card.Content = grid;
            return card;
        });
}
