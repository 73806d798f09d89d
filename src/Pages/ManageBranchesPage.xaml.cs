namespace RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Services;
using System;
[Microsoft.Maui.Controls.Xaml.XamlFilePath("Pages\\ManageBranchesPage.xaml")]
public partial class ManageBranchesPage : Microsoft.Maui.Controls.ContentPage
{
	private readonly ManageBranchesViewModel _viewModel;
	private readonly ISessionService _sessionService;
	public ManageBranchesPage(ManageBranchesViewModel viewModel, ISessionService sessionService)
	{
		this.InitializeComponent();
		this._viewModel = viewModel;
		this._sessionService = sessionService;
		base.BindingContext = _viewModel;
	}
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Checked on every appearance, so non-administrators leave before any branch data is
		// loaded.
		if (!_sessionService.IsAdmin())
		{
			await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//MainPage");
			return;
		}
		await _viewModel.InitializeAsync();
	}
	private void OnToggleMenuClicked(object sender, EventArgs e)
	{
		// Only AppShell offers ToggleFlyout; under any other shell the tap does nothing.
		if (Microsoft.Maui.Controls.Shell.Current is AppShell appShell)
		{
			appShell.ToggleFlyout();
		}
	}
}
