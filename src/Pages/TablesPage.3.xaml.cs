using Microsoft.Maui.Controls.Shapes;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class TablesPage : ContentPage
{
    private sealed partial class TablesPageTemplate
    {
        /// <summary>
        /// Builds one table card. The plain bindings here (Number, Name, IsOccupied, StatusLabel,
        /// SummaryLabel) resolve against the table item the card is shown for.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Border
            {
                Padding = new Thickness(14),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) }
            };
            // These resource colours are only base values. The IsOccupied triggers below override
            // them and restore them when a trigger stops matching.
            card.SetValue(VisualElement.BackgroundColorProperty, GetResource("CardBackground"));
            card.SetValue(Border.StrokeProperty, GetResource("BorderColor"));
            card.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFF5F5") },
                    new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#FCA5A5")) }
                }
            });
            card.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#F0FAF9") },
                    new Setter { Property = Border.StrokeProperty, Value = GetResource("Primary") }
                }
            });

            var content = new VerticalStackLayout { Spacing = 8 };

            var numberLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 28,
                HorizontalOptions = LayoutOptions.Center
            };
            // The "00" format pads to at least two digits, so 5 shows as "05", 12 as "12" and 123
            // as "123".
            numberLabel.SetBinding(Label.TextProperty, new Binding("Number", stringFormat: "{0:00}"));
            numberLabel.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
            content.Children.Add(numberLabel);

            var nameLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameLabel.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
            content.Children.Add(nameLabel);

            var statusBadge = new Border
            {
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.Center,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) }
            };
            statusBadge.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FEE2E2") }
                }
            });
            statusBadge.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#D1FAE5") }
                }
            });

            var statusLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center
            };
            statusLabel.SetBinding(Label.TextProperty, new Binding("StatusLabel"));
            statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsOccupied"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#B91C1C") }
                }
            });
            statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsOccupied"),
                Value = "False",
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#047857") }
                }
            });
            statusBadge.Content = statusLabel;
            content.Children.Add(statusBadge);

            var summaryLabel = new Label
            {
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };
            summaryLabel.SetBinding(Label.TextProperty, new Binding("SummaryLabel"));
            summaryLabel.SetValue(Label.TextColorProperty, GetResource("SecondaryText"));
            content.Children.Add(summaryLabel);

            var occupiedActions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8
            };
            // This row shows only while IsOccupied is true. The open button below uses the
            // inverted binding, so each card shows exactly one set of actions.
            occupiedActions.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOccupied"));

            var viewOrderButton = new Button
            {
                Text = "Ver pedido",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(viewOrderButton, 0);
            viewOrderButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Secondary"));
            // The command lives on the page's view model, not on the table item, so it is reached
            // through root's BindingContext.
            viewOrderButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.ViewOrderCommand", source: root));
            // "." passes the table item itself, so the command knows which table was tapped.
            viewOrderButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            occupiedActions.Children.Add(viewOrderButton);

            var checkoutButton = new Button
            {
                Text = "Cobrar",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(checkoutButton, 1);
            checkoutButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Primary"));
            // Like the view-order button, this takes its command from root's context and the table
            // item as the parameter.
            checkoutButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.StartCheckoutCommand", source: root));
            checkoutButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            occupiedActions.Children.Add(checkoutButton);

            content.Children.Add(occupiedActions);

            var openTableButton = new Button
            {
                Text = "Abrir mesa",
                FontSize = 11,
                FontFamily = "PoppinsBold",
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 36
            };
            // The InvertBool resource must exist. A null converter would bind the raw IsOccupied
            // value and show this button on occupied tables too.
            openTableButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("IsOccupied", converter: (IValueConverter)GetResource("InvertBool")));
            openTableButton.SetValue(VisualElement.BackgroundColorProperty, GetResource("Primary"));
            // Like the other buttons, this takes its command from root's context and the table
            // item as the parameter.
            openTableButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.OpenTableCommand", source: root));
            openTableButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            content.Children.Add(openTableButton);

            card.Content = content;
            return card;
        }

        /// <summary>
        /// Looks in root's resources first, so a page-level key hides an application-level key of
        /// the same name. Returns null when neither has the key, and callers pass that null
        /// straight into SetValue or the cast.
        /// </summary>
        private object GetResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
