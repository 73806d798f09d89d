using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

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
