using System.ComponentModel;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace RestaurantPosMAUI.Pages;

public partial class ManageBranchesPage : ContentPage
{
    private ContentPage BranchesPageRoot;

    /// <summary>
    /// Builds the whole page in code. Every binding path is resolved against the page's
    /// BindingContext, so renaming a view-model property silently breaks the matching element.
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

    private static object FindResource(string key)
    {
        // Returns null when there is no running Application or the key is absent. Callers pass
        // that null straight to SetValue, so a missing resource clears the property instead of
        // throwing.
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;
    }

    private static Label CreateLabel(string text, double fontSize, string colorKey, string fontFamily = null)
    {
        var label = new Label
        {
            Text = text,
            FontSize = fontSize
        };
        // A null font family keeps the platform default font.
        if (fontFamily != null)
        {
            label.FontFamily = fontFamily;
        }
        label.SetValue(Label.TextColorProperty, FindResource(colorKey));
        return label;
    }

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
        // Every action button is disabled while IsSaving is true, so Save, Cancel, New and Reload
        // cannot start while a save is running. If the InvertBool resource is missing, the
        // converter is null and the binding flips: buttons would be enabled only while saving.
        button.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsSaving", converter: invertBool));
        button.SetValue(VisualElement.BackgroundColorProperty, FindResource(colorKey));
        return button;
    }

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
        // Entry.Text binds two-way by default, so typing writes straight into the Edit*
        // properties.
        entry.SetBinding(Entry.TextProperty, new Binding(path));
        entry.SetValue(Entry.TextColorProperty, FindResource("PrimaryText"));
        return entry;
    }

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
        // Switch.IsToggled also binds two-way, so flipping the switch updates the view model
        // immediately.
        toggle.SetBinding(Switch.IsToggledProperty, new Binding(togglePath));
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);

        return row;
    }
}
