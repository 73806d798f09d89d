using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace RestaurantPosMAUI.Pages
{
    public partial class OrdersPage : ContentPage
    {
        private sealed partial class OrderItemTemplateBuilder
        {
            /// <summary>The page whose resources come before the application's.</summary>
            internal OrdersPage? root;

            /// <summary>
            /// Builds one order-line card; any missing resource key stops the build with an
            /// exception.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var storeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) };
                var rootBorder = new Border
                {
                    Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                    Padding = new Thickness(10.0)
                };
                // Resources are read once here, so colours are fixed when the card is built and do
                // not follow later resource changes.
                rootBorder.SetValue(VisualElement.BackgroundColorProperty, GetResource("PageBackground"));
                rootBorder.SetValue(Border.StrokeProperty, GetResource("BorderColor"));
                rootBorder.StrokeThickness = 1.0;
                rootBorder.StrokeShape = storeShape;

                // The fixed 48 column matches the image box, Auto keeps the amount at full width,
                // and the name takes whatever space is left.
                var root = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(48.0)),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 10.0
                };

                var cardShape = new RoundRectangle { CornerRadius = new CornerRadius(10.0) };
                var imgBorder = new Border
                {
                    HeightRequest = 48.0,
                    WidthRequest = 48.0
                };
                Grid.SetColumn(imgBorder, 0);
                imgBorder.SetValue(VisualElement.BackgroundColorProperty, GetResource("CardBackground"));
                imgBorder.StrokeThickness = 0.0;
                imgBorder.StrokeShape = cardShape;

                // AspectFill scales the picture past its bounds to fill them, so the grid clips
                // the overflow to the 48 by 48 box.
                var imgContainer = new Grid { IsClippedToBounds = true };
                var imageIcon = new Image
                {
                    Aspect = Aspect.AspectFill,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                imageIcon.SetBinding(Image.SourceProperty, new Binding("Icon"));
                imgContainer.Children.Add(imageIcon);
                imgBorder.Content = imgContainer;
                root.Children.Add(imgBorder);

                var stackInfo = new VerticalStackLayout
                {
                    Spacing = 2.0,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(stackInfo, 1);

                var labelName = new Label
                {
                    FontFamily = "PoppinsBold",
                    FontSize = 13.0
                };
                labelName.SetBinding(Label.TextProperty, new Binding("Name"));
                labelName.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
                // The name is cut at the end so a long name cannot push the amount out of the row.
                labelName.LineBreakMode = LineBreakMode.TailTruncation;
                stackInfo.Children.Add(labelName);

                var labelQty = new Label { FontSize = 12.0 };
                // A quantity of 3 shows as "x3".
                labelQty.SetBinding(Label.TextProperty, new Binding("Quantity", stringFormat: "x{0}"));
                labelQty.SetValue(Label.TextColorProperty, GetResource("SecondaryText"));
                stackInfo.Children.Add(labelQty);
                root.Children.Add(stackInfo);

                var labelAmount = new Label();
                Grid.SetColumn(labelAmount, 2);
                // The PesoCurrency resource must be an IValueConverter, or this cast throws.
                var currencyConverter = (IValueConverter)GetResource("PesoCurrency");
                labelAmount.SetBinding(Label.TextProperty, new Binding("Amount", BindingMode.OneWay, currencyConverter));
                labelAmount.FontFamily = "PoppinsBold";
                labelAmount.FontSize = 13.0;
                labelAmount.SetValue(Label.TextColorProperty, GetResource("Primary"));
                labelAmount.VerticalOptions = LayoutOptions.Center;
                root.Children.Add(labelAmount);

                rootBorder.Content = root;

                return rootBorder;
            }

            /// <summary>
            /// Looks up the key on root's own resources first, then on the application's, and
            /// throws KeyNotFoundException when neither has it.
            /// </summary>
            private object GetResource(string key)
            {
                if (root is VisualElement element && element.Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
