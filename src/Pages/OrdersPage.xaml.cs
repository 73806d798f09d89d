/*
 * Shows a list of orders and a second list of order items, with every row view built in code
 * rather than from markup. The page receives an OrderViewModel, makes it the binding context, and
 * asks it to refresh each time the page appears. Two nested builders produce one view per item and
 * look up colours, fonts' colours and the currency converter on the page first, then on the
 * application. A row's button sends its Order to the view model's SelectOrderCommand, found by
 * walking up to the OrderViewModel binding context.
 */
using RestaurantPosMAUI.ViewModels;
using global::System;
using global::System.Collections.Generic;
using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui.Graphics;
using global::RestaurantPosMAUI.Data;
using System.Runtime.CompilerServices;
using RestaurantPosMAUI;
using Microsoft.Maui.Controls.Shapes;

namespace RestaurantPosMAUI.Pages;

public partial class OrdersPage : ContentPage
{
    /// <summary>
    /// Kept so OnAppearing can run the refresh command on the same instance that the bindings use.
    /// </summary>
    private readonly OrderViewModel _ordersViewModel;

    /// <summary>
    /// Both ItemTemplate assignments must come after InitializeComponent, because that call creates
    /// OrdersCollectionView and OrderItemsCollectionView.
    /// </summary>
    public OrdersPage(OrderViewModel ordersViewModel)
    {
        InitializeComponent();
        // The rows are built in code, bound to the Order and OrderItem names.
        OrdersCollectionView.ItemTemplate = new DataTemplate(new OrderRowTemplate { root = this }.LoadDataTemplate);
        // Each DataTemplate holds a delegate to the builder, so LoadDataTemplate runs once per
        // realized item, not here; a missing resource key therefore throws only when a row is
        // first shown.
        OrderItemsCollectionView.ItemTemplate = new DataTemplate(new OrderItemTemplateBuilder { root = this }.LoadDataTemplate);
        _ordersViewModel = ordersViewModel;
        // The row button's ancestor binding looks for an OrderViewModel binding context, and this
        // assignment is what it finds.
        this.BindingContext = _ordersViewModel;
    }

    /// <summary>
    /// Being async void, this returns to the caller at the first unfinished await, so the page is
    /// shown while the refresh is still running.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not just the first, so returning to the page reloads the
        // orders.
        await _ordersViewModel.RefreshCommand.ExecuteAsync(null);
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        // Does nothing when the current shell is missing or is not an AppShell.
        if (Shell.Current is AppShell shell)
        {
            shell.ToggleFlyout();
        }
    }
}

public partial class OrdersPage : global::Microsoft.Maui.Controls.ContentPage
{
    private sealed partial class OrderRowTemplate
    {
        /// <summary>The page whose resources come before the application's.</summary>
        internal OrdersPage? root;

        /// <summary>
        /// Builds one order row: a bordered six-column grid holding id, date, total, payment mode,
        /// item count and a button. Every binding is relative to the row's BindingContext, which
        /// the CollectionView sets to that row's Order.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Gives each row its own name scope, so any name lookup from inside a row stays within
            // that row.
            var nameScope = new global::Microsoft.Maui.Controls.Internals.NameScope();
            var rowBorder = new global::Microsoft.Maui.Controls.Border() {};
            global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(rowBorder, nameScope);
            // FindResource throws if "BorderColor" is defined neither on the page nor on the
            // application.
            rowBorder.SetValue(global::Microsoft.Maui.Controls.Border.StrokeProperty, FindResource("BorderColor"));
            rowBorder.SetValue(global::Microsoft.Maui.Controls.Border.StrokeThicknessProperty, 1d);
            rowBorder.SetValue(global::Microsoft.Maui.Controls.Border.PaddingProperty, new Thickness(16, 12));
            rowBorder.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, Colors.Transparent);
            // Star widths are shares of the space left after the five 4-unit gaps; with 610 units
            // free after those gaps, one star is 100, so the date column gets 140, the item count
            // 80 and the id 90.
            var rowGrid = new global::Microsoft.Maui.Controls.Grid() {ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(new GridLength(0.9, GridUnitType.Star)), new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)), new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)), new ColumnDefinition(new GridLength(1, GridUnitType.Star)) }, ColumnSpacing = 4};
            var idLabel = new global::Microsoft.Maui.Controls.Label() {};
            idLabel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
            // Uses nameof, so renaming an Order property breaks the build instead of silently
            // blanking the label; for Id 42 the text is "#42".
            idLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Order.Id), stringFormat: "#{0}"));
            idLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontFamilyProperty, "PoppinsBold");
            idLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 13d);
            idLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("PrimaryText"));
            idLabel.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
            rowGrid.Children.Add(idLabel);
            var dateLabel = new global::Microsoft.Maui.Controls.Label() {};
            dateLabel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 1);
            dateLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Order.OrderDate), stringFormat: "{0:dd MMM yyyy HH:mm}"));
            dateLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 13d);
            dateLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("SecondaryText"));
            dateLabel.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
            rowGrid.Children.Add(dateLabel);
            var totalLabel = new global::Microsoft.Maui.Controls.Label() {};
            totalLabel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 2);
            // The cast throws InvalidCastException if the "PesoCurrency" resource exists but is
            // not an IValueConverter.
            totalLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Order.TotalAmountPaid), converter: (IValueConverter)FindResource("PesoCurrency")));
            totalLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontFamilyProperty, "PoppinsBold");
            totalLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 13d);
            totalLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("Primary"));
            totalLabel.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
            rowGrid.Children.Add(totalLabel);
            var paymentModeLabel = new global::Microsoft.Maui.Controls.Label() {};
            paymentModeLabel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 3);
            paymentModeLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Order.PaymentMode)));
            paymentModeLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 13d);
            paymentModeLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("PrimaryText"));
            paymentModeLabel.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
            rowGrid.Children.Add(paymentModeLabel);
            var itemCountLabel = new global::Microsoft.Maui.Controls.Label() {};
            itemCountLabel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 4);
            itemCountLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Order.TotalItemsCount)));
            itemCountLabel.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 13d);
            itemCountLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("PrimaryText"));
            itemCountLabel.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
            rowGrid.Children.Add(itemCountLabel);
            var viewButton = new global::Microsoft.Maui.Controls.Button() {};
            viewButton.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 5);
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.TextProperty, "Ver");
            viewButton.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, FindResource("Secondary"));
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.TextColorProperty, Colors.White);
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.FontFamilyProperty, "PoppinsBold");
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.FontSizeProperty, 12d);
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.CornerRadiusProperty, 10);
            viewButton.SetValue(global::Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 36d);
            viewButton.SetValue(global::Microsoft.Maui.Controls.Button.PaddingProperty, new Thickness(10, 0));
            // The command comes from the nearest ancestor whose BindingContext is an
            // OrderViewModel, not from the Order the row is bound to.
            viewButton.SetBinding(global::Microsoft.Maui.Controls.Button.CommandProperty, new Binding("SelectOrderCommand", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(OrderViewModel))));
            // The "." path passes the row's whole Order object as the command parameter.
            viewButton.SetBinding(global::Microsoft.Maui.Controls.Button.CommandParameterProperty, new Binding("."));
            rowGrid.Children.Add(viewButton);
            // The grid is attached last, after all six children are added, and the border is the
            // object the template hands back.
            rowBorder.SetValue(global::Microsoft.Maui.Controls.Border.ContentProperty, rowGrid);
            return rowBorder;
        }

        /// <summary>
        /// Resolves a key for the order row: page resources win over application resources with the
        /// same key.
        /// </summary>
        private object FindResource(string key)
        {
            // When root is null, the page step is skipped and only the application is searched.
            if (root is VisualElement page && page.Resources.TryGetValue(key, out var pageValue))
            {
                return pageValue;
            }
            // Application.Current can be null, for example outside a running app; the application
            // step is then skipped.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
            {
                return appValue;
            }
            // Failing loudly here makes a missing key show up as an exception when the template
            // runs, instead of as a row with default colours.
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}

public partial class OrdersPage : ContentPage
{
    private sealed partial class OrderItemTemplateBuilder
    {
        /// <summary>The page whose resources come before the application's.</summary>
        internal OrdersPage? root;

        /// <summary>
        /// Builds one item card: a rounded bordered grid with a 48-unit image column, a star column
        /// for name and quantity, and an auto column for the amount. Unlike the order row, its
        /// bindings use string paths, so renaming "Icon", "Name", "Quantity" or "Amount" is not
        /// caught at build time.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // The 14-unit rounding applies to the card outline; the image uses its own 10-unit
            // shape below.
            var cardShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) };
            var rootBorder = new Border
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                Padding = new Thickness(10.0)
            };
            rootBorder.SetValue(VisualElement.BackgroundColorProperty, GetResource("PageBackground"));
            rootBorder.SetValue(Border.StrokeProperty, GetResource("BorderColor"));
            rootBorder.StrokeThickness = 1.0;
            rootBorder.StrokeShape = cardShape;

            // The amount column is as wide as its text and the middle column takes what remains;
            // in a 300-wide card, 10 padding each side and two 10-unit gaps leave 212 beyond the
            // image, so a 60-wide amount leaves 152 for the name.
            var cardGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(48.0)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10.0
            };

            var imageShape = new RoundRectangle { CornerRadius = new CornerRadius(10.0) };
            var imgBorder = new Border
            {
                HeightRequest = 48.0,
                WidthRequest = 48.0
            };
            Grid.SetColumn(imgBorder, 0);
            imgBorder.SetValue(VisualElement.BackgroundColorProperty, GetResource("CardBackground"));
            imgBorder.StrokeThickness = 0.0;
            imgBorder.StrokeShape = imageShape;

            // AspectFill scales the image to cover the full 48 by 48 box and can overflow it, and
            // this clipping container cuts off what falls outside.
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
            cardGrid.Children.Add(imgBorder);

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
            // The name sits in the star column, so truncating its tail keeps a long name from
            // pushing the amount out of view.
            labelName.SetBinding(Label.TextProperty, new Binding("Name"));
            labelName.SetValue(Label.TextColorProperty, GetResource("PrimaryText"));
            labelName.LineBreakMode = LineBreakMode.TailTruncation;
            stackInfo.Children.Add(labelName);

            var labelQty = new Label { FontSize = 12.0 };
            // A Quantity of 3 is shown as "x3".
            labelQty.SetBinding(Label.TextProperty, new Binding("Quantity", stringFormat: "x{0}"));
            labelQty.SetValue(Label.TextColorProperty, GetResource("SecondaryText"));
            stackInfo.Children.Add(labelQty);
            cardGrid.Children.Add(stackInfo);

            var labelAmount = new Label();
            Grid.SetColumn(labelAmount, 2);
            // Resolved once per card and cast straight away; a resource of another type throws
            // InvalidCastException here.
            var currencyConverter = (IValueConverter)GetResource("PesoCurrency");
            labelAmount.SetBinding(Label.TextProperty, new Binding("Amount", BindingMode.OneWay, currencyConverter));
            labelAmount.FontFamily = "PoppinsBold";
            labelAmount.FontSize = 13.0;
            labelAmount.SetValue(Label.TextColorProperty, GetResource("Primary"));
            labelAmount.VerticalOptions = LayoutOptions.Center;
            cardGrid.Children.Add(labelAmount);

            rootBorder.Content = cardGrid;

            return rootBorder;
        }

        /// <summary>
        /// Same lookup order as the order row's FindResource: page first, then application,
        /// otherwise KeyNotFoundException.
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
