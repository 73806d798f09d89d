using Microsoft.Maui;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class TablesPage : ContentPage
{
	private sealed partial class LineItemTemplate
	{
		internal object LoadDataTemplate()
		{
			// Star lets the name fill the leftover width; Auto sizes the total column to its text.
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				Padding = new Thickness(0, 4)
			};

			var nameLabel = new Label { FontSize = 13 };
			Grid.SetColumn(nameLabel, 0);
			nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(CheckoutLineItem.Name)));
			nameLabel.SetValue(Label.TextColorProperty, FindResource("PrimaryText"));
			grid.Children.Add(nameLabel);

			var totalLabel = new Label { FontFamily = "PoppinsBold", FontSize = 13 };
			Grid.SetColumn(totalLabel, 1);
			// A missing or non-converter PesoCurrency resource leaves this binding without a
			// converter.
			totalLabel.SetBinding(Label.TextProperty, new Binding(nameof(CheckoutLineItem.LineTotal), converter: FindResource("PesoCurrency") as IValueConverter));
			totalLabel.SetValue(Label.TextColorProperty, FindResource("Primary"));
			grid.Children.Add(totalLabel);

			return grid;
		}

		/// <summary>
		/// Searches application resources only; returns null when there is no current application
		/// or the key is absent.
		/// </summary>
		private static object FindResource(string key)
		{
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
			{
				return value;
			}

			return null;
		}
	}
}
