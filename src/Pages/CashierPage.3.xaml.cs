using Microsoft.Maui.Controls.Shapes;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Pages;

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
            // Dynamic resources keep colours following runtime theme changes without rebuilding
            // cards.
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

            // The Auto column sizes to the amount so it is never squeezed; the details take
            // whatever width remains.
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

            // The bottom margin alone separates stacked cards.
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
        /// Yields null when there is no running Application, the key is absent, or the resource is
        /// not a converter; the amount then shows unformatted. The lookup runs each time a card is
        /// built, so "PesoCurrency" must already be registered.
        /// </summary>
        private static IValueConverter? FindConverter(string key) =>
            Application.Current?.Resources.TryGetValue(key, out var value) == true
                ? value as IValueConverter
                : null;
    }
}
