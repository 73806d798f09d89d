/*
 * Code-behind for the user management page: it binds the injected view model, and on each
 * appearance sends non-admin sessions back to the main page or asks the view model to load.
 */
using System;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Models.Auth;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace RestaurantPosMAUI.Pages;

public partial class ManageUsersPage : ContentPage
{
    private readonly ManageUsersViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public ManageUsersPage(ManageUsersViewModel viewModel, ISessionService sessionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The check runs before loading, so non-admins leave before InitializeAsync is called.
        if (!_sessionService.IsAdmin())
        {
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        // When the current shell isn't an AppShell, the click does nothing.
        if (Shell.Current is AppShell appShell)
        {
            appShell.ToggleFlyout();
        }
    }
}

public partial class ManageUsersPage : ContentPage
{
    /// <summary>
    /// The same instance set as BindingContext in the constructor.
    /// </summary>
    public ManageUsersViewModel ViewModel => _viewModel;
}
