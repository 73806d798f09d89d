using Microsoft.Maui.Controls.Shapes;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ManageBranchesPage : ContentPage
{
    /// <summary>
    /// Builds each card in code. The factory runs once per realised item, so every card gets its
    /// own controls and bindings.
    /// </summary>
    private DataTemplate LoadDataTemplate() =>
        new DataTemplate(() =>
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(14),
                BackgroundColor = (Color)FindResource("PageBackground"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            // Set through SetValue because the resource is used as the stroke brush without
            // casting it to Color.
            card.SetValue(Border.StrokeProperty, FindResource("BorderColor"));

            // Column 0 takes the remaining width for the name. The Auto columns size to the
            // buttons. Column 3 is only reached by the summary's span.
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
            // Visible only for the main branch. Both badges can show together if the main branch
            // is inactive.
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
            // The inactive badge is shown only when Active is false. It relies on an "InvertBool"
            // converter being registered in page or app resources.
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

            var summaryLabel = new Label { FontSize = 12, TextColor = (Color)FindResource("SecondaryText") };
            summaryLabel.SetBinding(Label.TextProperty, nameof(BranchItemModel.Summary));
            summaryLabel.SetValue(Grid.RowProperty, 1);
            summaryLabel.SetValue(Grid.ColumnProperty, 0);
            // Spans all four columns so the summary runs under the buttons as well. Only the name
            // row is confined to the star column.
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
            // The item template's BindingContext is the branch, so the command is reached through
            // the page itself (source: this) and its view model BindingContext. Binding by name
            // alone would look for EditBranchCommand on BranchItemModel.
            editButton.SetBinding(Button.CommandProperty, new Binding(
                "BindingContext.EditBranchCommand",
                source: this));
            // "." passes the whole branch item as the parameter, so the command knows which card
            // was tapped.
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
            // Deactivate and activate share column 2 and are never both visible, since one binds
            // Active and the other its inverse through InvertBool. Exactly one of them occupies
            // the slot at any time.
            deactivateButton.SetValue(Grid.ColumnProperty, 2);
            deactivateButton.SetBinding(Button.IsVisibleProperty, nameof(BranchItemModel.Active));
            // Both buttons run the same ToggleActiveCommand. The label shown reflects the current
            // state, and the command receives the item to flip.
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
