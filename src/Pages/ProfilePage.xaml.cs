/*
 * Shows the profile screen: it takes a ProfileViewModel from the app's service container as
 * binding context and runs its InitializeAsync on every appearance. It builds the printer lists'
 * item templates in code rather than XAML. Each printer card binds its labels to the printer item,
 * while its buttons bind to view-model commands through the named page element and pass the
 * printer itself as the parameter. Choosing a primary printer in the picker marks only that
 * printer as default and then runs the save command. A second template gives plain entries for
 * editing a printer's name, code and system printer name.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Models.Settings;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Graphics;
using RestaurantPosMAUI.Models;
using Settings = RestaurantPosMAUI.Models.Settings;

namespace RestaurantPosMAUI.Pages;

public partial class ProfilePage : ContentPage
{
    public ProfilePage()
    {
        // This must come first, since the picker, button, list views and label used below are
        // named elements it creates; before it they are null.
        InitializeComponent();
        PrimaryPrinterPicker.SelectedIndexChanged += OnPrimaryPrinterSelectedIndexChanged;
        DevicesButton.Clicked += OnDevicesClicked;
        // Setting root lets LoadDataTemplate, which runs once per list item, reach the page's
        // named element and resources.
        TicketPrintersView.ItemTemplate = new DataTemplate(new PrinterCardTemplate { root = this }.LoadDataTemplate);
        TicketPrintersEditView.ItemTemplate = CreatePrinterTemplate();
        VersionLabel.Text = $"Versión {AppVersionInfo.Current} ({AppVersionInfo.Build})";

        // If the application, handler or context is missing, this yields null, and the handlers
        // below that test for ProfileViewModel simply return; GetRequiredService itself throws if
        // the type is not registered.
        BindingContext = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<ProfileViewModel>();

        if (BindingContext is not ProfileViewModel)
        {
            System.Diagnostics.Debug.WriteLine(
                "[ProfilePage] BindingContext could not be resolved via DI; " +
                "falling back to empty profile");
        }
    }

    /// <summary>
    /// This runs each time the page is shown, not only the first time, so InitializeAsync is
    /// repeated on every return to the page.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is ProfileViewModel viewModel)
            await viewModel.InitializeAsync();
    }

    /// <summary>
    /// Nothing happens when the current shell is not an AppShell.
    /// </summary>
    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        if (Shell.Current is AppShell shell)
            shell.ToggleFlyout();
    }

    /// <summary>
    /// DevicesPage comes from the container; with no app context the click does nothing.
    /// </summary>
    private async void OnDevicesClicked(object? sender, EventArgs e)
    {
        var page = Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<DevicesPage>();
        if (page is null)
            return;

        await Navigation.PushAsync(page);
    }

    /// <summary>
    /// The picker index is used directly as an index into TicketPrinters, so the picker's items
    /// must be in the same order as that collection.
    /// </summary>
    private void OnPrimaryPrinterSelectedIndexChanged(object? sender, EventArgs e)
    {
        // An index of -1 means nothing is selected, such as after the picker is cleared.
        if (PrimaryPrinterPicker.SelectedIndex < 0)
            return;

        if (BindingContext is not ProfileViewModel viewModel)
            return;

        var selectedPrinter = viewModel.TicketPrinters[PrimaryPrinterPicker.SelectedIndex];
        // For example, index 2 sets IsDefault on the third printer and clears it on every other,
        // leaving exactly one default.
        foreach (var printer in viewModel.TicketPrinters)
        {
            // ReferenceEquals matches only the chosen instance, even if another printer would
            // compare equal to it.
            printer.IsDefault = ReferenceEquals(printer, selectedPrinter);
        }

        // The new default choice is saved at once, with no separate confirm step.
        viewModel.SavePrintersCommand.Execute(null);
    }
}

public partial class ProfilePage : ContentPage
{
    private sealed partial class PrinterCardTemplate
    {
        /// <summary>
        /// null! holds only because the constructor assigns root before the template is used.
        /// </summary>
        internal ProfilePage root = null!;

        internal object LoadDataTemplate()
        {
            // Each card's binding context is its printer, so the command bindings below need this
            // page element as their source to reach the view model's commands.
            var pageRoot = root.FindByName("ProfilePageRoot");

            var nameLabel = new Label
            {
                FontFamily = "PoppinsBold",
                FontSize = 13d
            };
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(ConfiguredPrinter.Name)));

            var codeLabel = new Label
            {
                FontSize = 11d
            };
            Grid.SetColumn(codeLabel, 1);
            codeLabel.SetBinding(Label.TextProperty, new Binding(nameof(ConfiguredPrinter.Code)));
            // LookupResource returns null for a missing key, and the property is then set to null.
            codeLabel.SetValue(Label.TextColorProperty, LookupResource("Primary"));

            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            headerGrid.Children.Add(nameLabel);
            headerGrid.Children.Add(codeLabel);

            var systemNameLabel = new Label
            {
                FontSize = 11d
            };
            systemNameLabel.SetBinding(Label.TextProperty, new Binding(nameof(ConfiguredPrinter.SystemPrinterName)));
            systemNameLabel.SetValue(Label.TextColorProperty, LookupResource("SecondaryText"));

            var defaultButton = new Button
            {
                Text = "Predeterminada",
                FontSize = 10d,
                HeightRequest = 32d,
                CornerRadius = 8,
                TextColor = Colors.White
            };
            Grid.SetColumn(defaultButton, 0);
            defaultButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.SetDefaultPrinterCommand", source: pageRoot));
            // Binding to "." passes the card's printer item as the command parameter.
            defaultButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            defaultButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Primary"));

            var testButton = new Button
            {
                Text = "Probar",
                FontSize = 10d,
                HeightRequest = 32d,
                CornerRadius = 8,
                TextColor = Colors.White
            };
            Grid.SetColumn(testButton, 1);
            testButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.TestPrintTicketCommand", source: pageRoot));
            testButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            testButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Secondary"));

            var removeButton = new Button
            {
                Text = "✕",
                FontSize = 12d,
                WidthRequest = 36d,
                HeightRequest = 32d,
                CornerRadius = 8,
                TextColor = Colors.White
            };
            // Columns are set explicitly, so the order of adding children to the grid does not
            // decide their position; remove sits in column 3, after the active switch in column 2.
            Grid.SetColumn(removeButton, 3);

            var activeButton = new Button
            {
                FontSize = 10d,
                HeightRequest = 32d,
                CornerRadius = 8,
                TextColor = Colors.White
            };
            Grid.SetColumn(activeButton, 2);
            // With IsActive true the button reads "Desactivar", with false "Activar".
            activeButton.SetBinding(Button.TextProperty, new Binding(nameof(ConfiguredPrinter.IsActive), converter: new ActiveLabelConverter()));
            activeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.TogglePrinterActiveCommand", source: pageRoot));
            activeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            activeButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("SecondaryText"));
            removeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.RemovePrinterCommand", source: pageRoot));
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            removeButton.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Danger"));

            // The star columns split the width evenly between Default, Test and the active switch; the remove
            // button keeps its 36 width in the auto column.
            var buttonsGrid = new Grid
            {
                ColumnSpacing = 6d,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            buttonsGrid.Children.Add(defaultButton);
            buttonsGrid.Children.Add(testButton);
            buttonsGrid.Children.Add(activeButton);
            buttonsGrid.Children.Add(removeButton);

            var stack = new VerticalStackLayout
            {
                Spacing = 6d
            };
            stack.Children.Add(headerGrid);
            stack.Children.Add(systemNameLabel);
            stack.Children.Add(buttonsGrid);

            var card = new Border
            {
                Margin = new Thickness(0d, 0d, 0d, 8d),
                Padding = new Thickness(10d),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10d) },
                Content = stack
            };
            // Colors come from resources, so a theme's dictionaries decide the card's look.
            card.SetValue(VisualElement.BackgroundColorProperty, LookupResource("PageBackground"));
            card.SetValue(Border.StrokeProperty, LookupResource("BorderColor"));

            return card;
        }

        /// <summary>
        /// Looks in the page's resources first, then the application's, and returns null when
        /// neither has the key.
        /// </summary>
        private object LookupResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }

    /// <summary>The active switch's label: an active printer offers to turn it off, and the other way round.</summary>
    private sealed class ActiveLabelConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true yields "Desactivar"; null, false or any other value yields "Activar".
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value is true ? "Desactivar" : "Activar";

        /// <summary>
        /// The converter is one-way; a binding that tried to write back would throw.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}

public partial class ProfilePage : ContentPage
{
    /// <summary>
    /// Static and built without the page, so unlike the card it has no commands or resource colors.
    /// Entry text binds two-way by default, so edits are written back to the printer's Name, Code
    /// and SystemPrinterName.
    /// </summary>
    private static DataTemplate CreatePrinterTemplate()
    {
        return new DataTemplate(() =>
        {
            var nameEntry = new Entry();
            nameEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.Name));

            var codeEntry = new Entry();
            codeEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.Code));

            var systemPrinterEntry = new Entry();
            systemPrinterEntry.SetBinding(Entry.TextProperty, nameof(Settings.ConfiguredPrinter.SystemPrinterName));

            return new VerticalStackLayout
            {
                Children = { nameEntry, codeEntry, systemPrinterEntry }
            };
        });
    }
}
