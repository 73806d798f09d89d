using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Services;
using System.Numerics;

namespace RestaurantPosMAUI.Pages;

public partial class ManageCategoryPage : ContentPage
{
	public ManageCategoryPage()
	{
		// Builds the XAML-declared UI; named elements stay null until this runs.
		InitializeComponent();
	}
}
