/*
 * Code-behind for a category management page: each time it appears, non-admin sessions are sent to
 * the main page, and admin sessions get the view model's data loaded; a button toggles the shell
 * flyout.
 */
using System;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using Microsoft.Maui.Controls;

namespace RestaurantPosMAUI.Pages;

public partial class ManageCategoryPage : ContentPage
{
    private readonly ManageCategoryViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public ManageCategoryPage(ManageCategoryViewModel viewModel, ISessionService sessionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Returning after the redirect keeps non-admins from starting the data load.
        if (!_sessionService.IsAdmin())
        {
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        // Does nothing when the current shell is not an AppShell.
        if (Shell.Current is AppShell appShell) appShell.ToggleFlyout();
    }
}
