/*
 * Builds the cash-register page in code and limits it to administrators. The constructor runs
 * InitializeComponent before it assigns the view model as BindingContext, so every binding made
 * during layout resolves once that context is set. Each time the page appears, a non-admin session
 * gets an alert and is sent to the main route, and only admins reach the view model's
 * InitializeAsync. Colors and the peso converter come from page resources first, then application
 * resources. Movement cards instead use dynamic resources and look up the converter only at
 * application level.
 */
using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Services;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using RestaurantPosMAUI.Data;

namespace RestaurantPosMAUI.Pages;

public partial class CashierPage : ContentPage
{
    private readonly CashierViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public CashierPage(CashierViewModel viewModel, ISessionService sessionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The check repeats on every appearance, so the role is read again whenever the page is
        // shown.
        if (!_sessionService.IsAdmin())
        {
            await Shell.Current.DisplayAlert("Acceso restringido", "Solo un administrador puede gestionar la caja.", "OK");
            await Shell.Current.GoToAsync("//MainPage");
            // Returning here keeps InitializeAsync from loading cash data for a non-admin.
            return;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        // Only an AppShell exposes ToggleFlyout, so under any other shell, or none, the tap does
        // nothing.
        if (Shell.Current is AppShell shell)
        {
            shell.ToggleFlyout();
        }
    }
}

public partial class CashierPage : ContentPage
{
    private CashierPage CashierPageRoot;

    private object Resource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Returns null when there is no application or neither dictionary has the key. Callers
        // such as the Amount helper cast that null to IValueConverter, which leaves the bound
        // value unconverted.
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Each list item gets a fresh template instance, so every row builds its own card controls.
    /// </summary>
    private object CreateMovementItem() => new CashMovementCardTemplate().LoadDataTemplate();

    private void InitializeComponent()
    {
        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("CashierPageRoot", this);
        CashierPageRoot = this;

        Shell.SetNavBarIsVisible(this, false);
        SetValue(BackgroundColorProperty, Resource("PageBackground"));

        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Padding = 16,
            RowSpacing = 12
        };

        // Header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        Grid.SetRow(header, 0);

        var menuButton = new Button
        {
            Text = "☰",
            TextColor = Colors.White,
            CornerRadius = 12,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = 0
        };
        menuButton.Clicked += OnToggleMenuClicked;
        menuButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Primary"));
        Grid.SetColumn(menuButton, 0);
        header.Children.Add(menuButton);

        var titleStack = new VerticalStackLayout { Spacing = 2 };
        Grid.SetColumn(titleStack, 1);

        var titleLabel = new Label { Text = "Caja", FontFamily = "PoppinsBold", FontSize = 24 };
        titleLabel.SetValue(Label.TextColorProperty, Resource("PrimaryText"));
        titleStack.Children.Add(titleLabel);

        var statusLabel = new Label { FontSize = 13 };
        statusLabel.SetBinding(Label.TextProperty, nameof(CashierViewModel.StatusMessage));
        statusLabel.SetValue(Label.TextColorProperty, Resource("SecondaryText"));
        titleStack.Children.Add(statusLabel);
        header.Children.Add(titleStack);

        var refreshButton = new Button
        {
            Text = "Actualizar",
            TextColor = Colors.White,
            FontFamily = "PoppinsBold",
            CornerRadius = 12,
            HeightRequest = 44,
            Padding = new Thickness(18, 0)
        };
        refreshButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.RefreshCommand));
        refreshButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Primary"));
        Grid.SetColumn(refreshButton, 2);
        header.Children.Add(refreshButton);
        root.Children.Add(header);

        Border Card(int row)
        {
            var card = new Border
            {
                Padding = 14,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 14 }
            };
            card.SetValue(VisualElement.BackgroundColorProperty, Resource("CardBackground"));
            card.SetValue(Border.StrokeProperty, Resource("BorderColor"));
            Grid.SetRow(card, row);
            return card;
        }

        // Session card
        var sessionCard = Card(1);
        var sessionStack = new VerticalStackLayout { Spacing = 6 };

        var sessionStatusLabel = new Label { FontFamily = "PoppinsBold", FontSize = 16 };
        sessionStatusLabel.SetBinding(Label.TextProperty, nameof(CashierViewModel.SessionStatusLabel));
        sessionStatusLabel.SetValue(Label.TextColorProperty, Resource("PrimaryText"));
        sessionStack.Children.Add(sessionStatusLabel);

        var sessionDetailLabel = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        sessionDetailLabel.SetBinding(Label.TextProperty, nameof(CashierViewModel.SessionDetail));
        sessionDetailLabel.SetValue(Label.TextColorProperty, Resource("SecondaryText"));
        sessionStack.Children.Add(sessionDetailLabel);

        var noticeLabel = new Label
        {
            Text = "Las ventas no se bloquean aunque la caja esté cerrada o sin abrir.",
            FontSize = 11
        };
        noticeLabel.SetValue(Label.TextColorProperty, Resource("SecondaryText"));
        sessionStack.Children.Add(noticeLabel);

        sessionCard.Content = sessionStack;
        root.Children.Add(sessionCard);

        // Totals card
        var totalsCard = Card(2);
        var totalsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 8,
            ColumnSpacing = 12
        };

        Label Caption(string text, int row, string colorKey = "SecondaryText")
        {
            var label = new Label { Text = text };
            label.SetValue(Label.TextColorProperty, Resource(colorKey));
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        Label Amount(string path, int row)
        {
            var label = new Label { FontFamily = "PoppinsBold", HorizontalTextAlignment = TextAlignment.End };
            label.SetBinding(Label.TextProperty, new Binding(path, converter: (IValueConverter)Resource("PesoCurrency")));
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 1);
            return label;
        }

        totalsGrid.Children.Add(Caption("Efectivo (ventas)", 0));
        totalsGrid.Children.Add(Amount(nameof(CashierViewModel.CashTotal), 0));

        totalsGrid.Children.Add(Caption("Transferencias", 1));
        totalsGrid.Children.Add(Amount(nameof(CashierViewModel.TransferTotal), 1));

        totalsGrid.Children.Add(Caption("Tarjetas", 2));
        totalsGrid.Children.Add(Amount(nameof(CashierViewModel.CardTotal), 2));

        var totalCaption = Caption("Total vendido", 3, "PrimaryText");
        totalCaption.FontFamily = "PoppinsBold";
        totalsGrid.Children.Add(totalCaption);

        var totalSalesLabel = Amount(nameof(CashierViewModel.TotalSales), 3);
        totalSalesLabel.FontSize = 18;
        totalSalesLabel.SetValue(Label.TextColorProperty, Resource("Primary"));
        totalsGrid.Children.Add(totalSalesLabel);

        totalsGrid.Children.Add(Caption("Efectivo esperado", 4));
        totalsGrid.Children.Add(Amount(nameof(CashierViewModel.ExpectedCash), 4));

        totalsGrid.Children.Add(Caption("Movimientos pendientes", 5));
        var pendingLabel = new Label { FontFamily = "PoppinsBold", HorizontalTextAlignment = TextAlignment.End };
        pendingLabel.SetBinding(Label.TextProperty, nameof(CashierViewModel.PendingMovementCount));
        Grid.SetRow(pendingLabel, 5);
        Grid.SetColumn(pendingLabel, 1);
        totalsGrid.Children.Add(pendingLabel);

        totalsCard.Content = totalsGrid;
        root.Children.Add(totalsCard);

        // Movements list
        var movementsView = new CollectionView { SelectionMode = SelectionMode.None };
        Grid.SetRow(movementsView, 3);
        movementsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(CashierViewModel.Movements));

        var emptyLabel = new Label
        {
            Text = "No hay movimientos pendientes de cierre en este período.",
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = 20
        };
        emptyLabel.SetValue(Label.TextColorProperty, Resource("SecondaryText"));
        movementsView.EmptyView = emptyLabel;
        movementsView.ItemTemplate = new DataTemplate(CreateMovementItem);
        root.Children.Add(movementsView);

        // Admin actions
        var adminStack = new VerticalStackLayout { Spacing = 8 };
        Grid.SetRow(adminStack, 4);
        adminStack.SetBinding(VisualElement.IsVisibleProperty, nameof(CashierViewModel.IsAdmin));

        var historyButton = new Button
        {
            Text = "Historial de cierres",
            TextColor = Colors.White,
            FontFamily = "PoppinsBold",
            CornerRadius = 10,
            HeightRequest = 42
        };
        historyButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.OpenHistoryCommand));
        historyButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Secondary"));
        adminStack.Children.Add(historyButton);

        var registerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };

        var openButton = new Button { Text = "Abrir caja", TextColor = Colors.White, CornerRadius = 10, HeightRequest = 42 };
        openButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.OpenRegisterCommand));
        openButton.SetBinding(VisualElement.IsEnabledProperty,
            new Binding(nameof(CashierViewModel.HasOpenSession), converter: (IValueConverter)Resource("InvertBool")));
        openButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Primary"));
        registerGrid.Children.Add(openButton);

        var closeButton = new Button
        {
            Text = "Cierre caja",
            BackgroundColor = Color.FromArgb("#1F2937"),
            TextColor = Colors.White,
            CornerRadius = 10,
            HeightRequest = 42
        };
        closeButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.CloseRegisterCommand));
        closeButton.SetBinding(VisualElement.IsEnabledProperty, nameof(CashierViewModel.HasOpenSession));
        Grid.SetColumn(closeButton, 1);
        registerGrid.Children.Add(closeButton);
        adminStack.Children.Add(registerGrid);

        var movementGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };

        var incomeButton = new Button { Text = "Ingreso", TextColor = Colors.White, CornerRadius = 10, HeightRequest = 42 };
        incomeButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.AddManualIncomeCommand));
        incomeButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Primary"));
        movementGrid.Children.Add(incomeButton);

        var expenseButton = new Button { Text = "Egreso", TextColor = Colors.White, CornerRadius = 10, HeightRequest = 42 };
        expenseButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.AddManualExpenseCommand));
        expenseButton.SetValue(VisualElement.BackgroundColorProperty, Resource("Secondary"));
        Grid.SetColumn(expenseButton, 1);
        movementGrid.Children.Add(expenseButton);

        var withdrawalButton = new Button
        {
            Text = "Retiro",
            BackgroundColor = Color.FromArgb("#374151"),
            TextColor = Colors.White,
            CornerRadius = 10,
            HeightRequest = 42
        };
        withdrawalButton.SetBinding(Button.CommandProperty, nameof(CashierViewModel.AddWithdrawalCommand));
        Grid.SetColumn(withdrawalButton, 2);
        movementGrid.Children.Add(withdrawalButton);
        adminStack.Children.Add(movementGrid);

        root.Children.Add(adminStack);

        Content = root;
    }
}

public partial class CashierPage : ContentPage
{
    internal sealed partial class CashMovementCardTemplate
    {
        internal object LoadDataTemplate()
        {
            var conceptLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 13
            };
            conceptLabel.SetBinding(Label.TextProperty, nameof(CashMovement.Concept));
            conceptLabel.SetDynamicResource(Label.TextColorProperty, "PrimaryText");

            var paymentMethodLabel = new Label
            {
                FontSize = 11
            };
            paymentMethodLabel.SetBinding(Label.TextProperty, nameof(CashMovement.PaymentMethod));
            paymentMethodLabel.SetDynamicResource(Label.TextColorProperty, "SecondaryText");

            var details = new VerticalStackLayout
            {
                Spacing = 2
            };
            Grid.SetColumn(details, 0);
            details.Children.Add(conceptLabel);
            details.Children.Add(paymentMethodLabel);

            var amountLabel = new Label
            {
                FontFamily = "PoppinsBold",
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(amountLabel, 1);
            amountLabel.SetBinding(Label.TextProperty,
                new Binding(nameof(CashMovement.Amount), converter: FindConverter("PesoCurrency")));
            amountLabel.SetDynamicResource(Label.TextColorProperty, "Primary");

            var layout = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            layout.Children.Add(details);
            layout.Children.Add(amountLabel);

            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                Content = layout
            };
            card.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardBackground");
            card.SetDynamicResource(Border.StrokeProperty, "BorderColor");

            return card;
        }

        /// <summary>
        /// Looks only in application resources, unlike the page's Resource helper. A missing entry,
        /// or one that is not a converter, yields null and the amount shows unformatted.
        /// </summary>
        private static IValueConverter? FindConverter(string key) =>
            Application.Current?.Resources.TryGetValue(key, out var value) == true
                ? value as IValueConverter
                : null;
    }
}
