using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ManageMenuItemPage : ContentPage
{
	protected override bool OnBackButtonPressed()
	{
		var viewModel = BindingContext as ManageMenuItemViewModel;
		viewModel?.GoBackCommand.Execute(null);
		// Returning true blocks default back navigation, so only GoBackCommand leaves the page.
		return true;
	}
}
