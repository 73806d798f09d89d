using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Helpers;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace RestaurantPosMAUI.Pages;

public partial class CashCloseHistoryPage : ContentPage
{
    private CashCloseHistoryPage HistoryPageRoot = null!;

    private void InitializeComponent()
    {
        HistoryPageRoot = this;
        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("HistoryPageRoot", this);
        if (StyleId == null)
        {
            StyleId = "HistoryPageRoot";
        }

        Shell.SetNavBarIsVisible(this, false);
        SetValue(BackgroundColorProperty, FindResource("PageBackground"));

        var backButton = new Button
        {
            Text = "←",
            TextColor = Colors.White,
            CornerRadius = 12,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = new Thickness(0)
        };
        backButton.SetValue(BackgroundColorProperty, FindResource("Primary"));
        backButton.Clicked += OnBackClicked;

        var titleLabel = new Label { Text = "Historial de cierres", FontFamily = "PoppinsBold", FontSize = 24 };
        titleLabel.SetValue(Label.TextColorProperty, FindResource("PrimaryText"));

        var subtitleLabel = new Label { Text = "Cierres administrativos y movimientos liquidados", FontSize = 13 };
        subtitleLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));

        var titleStack = new VerticalStackLayout { Spacing = 2, Children = { titleLabel, subtitleLabel } };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12
        };
        header.Add(backButton, 0);
        header.Add(titleStack, 1);
        header.Add(CreateActionButton("Actualizar", "RefreshCommand", 12, 44, 18), 2);

        var columnHeaders = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(0.7, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star))
            }
        };
        string[] headerTitles = { "Cierre", "Período", "Cerrado", "Total", "Movs.", "Ver" };
        for (var column = 0; column < headerTitles.Length; column++)
        {
            columnHeaders.Add(new Label
            {
                Text = headerTitles[column],
                FontFamily = "PoppinsBold",
                FontSize = 12,
                TextColor = Colors.White
            }, column);
        }

        var headerBorder = new Border
        {
            Padding = new Thickness(16, 12),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18, 18, 0, 0) },
            Content = columnHeaders
        };
        headerBorder.SetValue(BackgroundColorProperty, FindResource("Primary"));

        var closesList = new CollectionView
        {
            EmptyView = "No hay cierres registrados.",
            ItemTemplate = CreateCloseItemTemplate()
        };
        closesList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Closes"));

        var pageInfoLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = 13
        };
        pageInfoLabel.SetBinding(Label.TextProperty, new Binding("PageInfo"));

        var pager = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Padding = new Thickness(12, 10)
        };
        pager.SetValue(BackgroundColorProperty, FindResource("SurfaceMuted"));
        pager.Add(CreateActionButton("Anterior", "PreviousPageCommand", 10, 36, 14), 0);
        pager.Add(pageInfoLabel, 1);
        pager.Add(CreateActionButton("Siguiente", "NextPageCommand", 10, 36, 14), 2);

        var closesCardContent = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        closesCardContent.Add(headerBorder, 0, 0);
        closesCardContent.Add(closesList, 0, 1);
        closesCardContent.Add(pager, 0, 2);

        var historyColumn = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 12
        };
        historyColumn.Add(header, 0, 0);
        historyColumn.Add(CreateCard(new Thickness(0), closesCardContent), 0, 1);

        var detailTitle = new Label { Text = "Detalle del cierre", FontFamily = "PoppinsBold", FontSize = 18 };
        detailTitle.SetValue(Label.TextColorProperty, FindResource("PrimaryText"));

        var closeIdLabel = new Label { FontFamily = "PoppinsBold", FontSize = 14 };
        closeIdLabel.SetBinding(Label.TextProperty, new Binding("SelectedClose.Id", stringFormat: "Cierre #{0}"));

        var closedByLabel = CreateDetailLabel("SelectedClose.ClosedByUser", "Por: {0}");
        closedByLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));

        var movementCountLabel = CreateDetailLabel("SelectedClose.MovementCount", "Movimientos liquidados: {0}");
        movementCountLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));

        var expectedCashLabel = CreateDetailLabel(
            "SelectedClose.ExpectedCash",
            "Efectivo esperado: {0}",
            FindResource("PesoCurrency") as IValueConverter);

        var differenceLabel = CreateDetailLabel(
            "SelectedClose.CashDifference",
            "Diferencia: {0}",
            FindResource("PesoCurrency") as IValueConverter);

        var summary = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { closeIdLabel, closedByLabel, movementCountLabel, expectedCashLabel, differenceLabel }
        };
        summary.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSelectedClose"));

        var movementsEmptyLabel = new Label
        {
            Text = "Seleccioná un cierre para ver los movimientos incluidos.",
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(12)
        };
        movementsEmptyLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));

        var movementsList = new CollectionView
        {
            EmptyView = movementsEmptyLabel,
            ItemTemplate = new DataTemplate(CreateMovementRowTemplate)
        };
        movementsList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("SelectedCloseMovements"));

        var settlementNote = new Label
        {
            FontSize = 11,
            LineBreakMode = LineBreakMode.WordWrap,
            Text = "Cada movimiento listado fue marcado con SettledInCloseId al confirmar el cierre y no puede liquidarse nuevamente."
        };
        settlementNote.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));

        var detailContent = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 10
        };
        detailContent.Add(detailTitle, 0, 0);
        detailContent.Add(summary, 0, 1);
        detailContent.Add(movementsList, 0, 2);
        detailContent.Add(settlementNote, 0, 3);

        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(360))
            },
            ColumnSpacing = 16,
            Padding = new Thickness(16)
        };
        root.Add(historyColumn, 0);
        root.Add(CreateCard(new Thickness(16), detailContent), 1);

        Content = root;
    }

    private static object? FindResource(string key)
    {
        // Returns null when there is no current application or the key is missing, so a missing
        // style key leaves the property unset instead of throwing.
        return Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var value)
            ? value
            : null;
    }

    private static Button CreateActionButton(string text, string commandPath, int cornerRadius, double height, double horizontalPadding)
    {
        var button = new Button
        {
            Text = text,
            TextColor = Colors.White,
            FontFamily = "PoppinsBold",
            CornerRadius = cornerRadius,
            HeightRequest = height,
            Padding = new Thickness(horizontalPadding, 0)
        };
        // Binds by name against the binding context, so each command path must match a command the
        // view model exposes.
        button.SetBinding(Button.CommandProperty, new Binding(commandPath));
        button.SetValue(VisualElement.BackgroundColorProperty, FindResource("Primary"));
        return button;
    }

    private static object CreateMovementRowTemplate() => new CashierPage.CashMovementCardTemplate().LoadDataTemplate();

    private static Border CreateCard(Thickness padding, View content)
    {
        var card = new Border
        {
            Padding = padding,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = content
        };
        card.SetValue(VisualElement.BackgroundColorProperty, FindResource("CardBackground"));
        card.SetValue(Border.StrokeProperty, FindResource("BorderColor"));
        return card;
    }

    private static Label CreateDetailLabel(string path, string format, IValueConverter? converter = null)
    {
        var label = new Label { FontSize = 12 };
        // The format and converter apply together: the converter formats the value first, then the
        // result fills the {0} placeholder.
        label.SetBinding(Label.TextProperty, new Binding(path, converter: converter, stringFormat: format));
        return label;
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Reloading on every appearance keeps the list current after returning from other pages;
        // the type check skips the load if the binding context was replaced.
        if (BindingContext is CashCloseHistoryViewModel viewModel)
        {
            viewModel.RefreshCommand.Execute(null);
        }
    }
}

public partial class CashCloseHistoryPage : ContentPage
{
    /// <summary>
    /// Takes the view model directly; the parameterless constructor leaves BindingContext unset
    /// until SetViewModel is called.
    /// </summary>
    public CashCloseHistoryPage(CashCloseHistoryViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    public void SetViewModel(CashCloseHistoryViewModel vm)
    {
        BindingContext = vm;
    }

    /// <summary>
    /// Builds one row per closing; the six star columns share width in the ratio 0.7 : 1.2 : 1 : 1
    /// : 0.8 : 0.8, so the start column gets 1.2 of 5.5 parts, about 22%.
    /// </summary>
    private DataTemplate CreateCloseItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(0.7, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star))
                }
            };

            var idLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(idLabel, 0);
            idLabel.SetBinding(Label.TextProperty, new Binding(nameof(CashRegisterClose.Id), stringFormat: "#{0}"));
            grid.Children.Add(idLabel);

            var startedLabel = new Label
            {
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(startedLabel, 1);
            // TargetNullValue shows "—" when the period start is null instead of an empty
            // formatted string.
            startedLabel.SetBinding(Label.TextProperty, new Binding(nameof(CashRegisterClose.PeriodStartedAt), stringFormat: "Desde {0:dd/MM HH:mm}")
            {
                TargetNullValue = "—"
            });
            startedLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));
            grid.Children.Add(startedLabel);

            var closedLabel = new Label
            {
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(closedLabel, 2);
            closedLabel.SetBinding(Label.TextProperty, new Binding(nameof(CashRegisterClose.ClosedAt), stringFormat: "{0:dd/MM HH:mm}"));
            closedLabel.SetValue(Label.TextColorProperty, FindResource("SecondaryText"));
            grid.Children.Add(closedLabel);

            var salesLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(salesLabel, 3);
            // The cast throws if the PesoCurrency resource exists but is not an IValueConverter; a
            // missing key yields a null converter and the raw value is shown.
            salesLabel.SetBinding(Label.TextProperty, new Binding(nameof(CashRegisterClose.TotalSales), converter: (IValueConverter)FindResource("PesoCurrency")));
            salesLabel.SetValue(Label.TextColorProperty, FindResource("Primary"));
            grid.Children.Add(salesLabel);

            var movementsLabel = new Label
            {
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(movementsLabel, 4);
            movementsLabel.SetBinding(Label.TextProperty, new Binding(nameof(CashRegisterClose.MovementCount)));
            grid.Children.Add(movementsLabel);

            var viewButton = new Button
            {
                Text = "Ver",
                TextColor = Colors.White,
                FontFamily = "PoppinsBold",
                FontSize = 12,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(10, 0)
            };
            Grid.SetColumn(viewButton, 5);
            // The button's binding context is the row item, so the command is resolved through the
            // named page root's BindingContext; FindByName runs when the template is instantiated,
            // and if no element named HistoryPageRoot exists the source is null and the command
            // stays unbound.
            viewButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.SelectCloseCommand", source: this.FindByName("HistoryPageRoot")));
            // "." passes the whole row item, the CashRegisterClose, as the command parameter.
            viewButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            viewButton.SetValue(VisualElement.BackgroundColorProperty, FindResource("Secondary"));
            grid.Children.Add(viewButton);

            var border = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(16, 12),
                Content = grid
            };
            border.SetValue(Border.StrokeProperty, FindResource("BorderColor"));
            return border;
        });
    }
}

public partial class CashCloseHistoryPage : ContentPage
{
    public CashCloseHistoryPage()
    {
        InitializeComponent();

        try
        {
#if WINDOWS
            var window = this.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            window?.SetWindowMinSize(600, 800);
#endif
        }
        catch { }
    }
}
