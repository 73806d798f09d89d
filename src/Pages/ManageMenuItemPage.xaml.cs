using System;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.ViewModels;
using Microsoft.Maui.Controls;

namespace RestaurantPosMAUI.Pages;

public partial class ManageMenuItemPage : ContentPage
{
    private readonly ManageMenuItemViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public ManageMenuItemPage(ManageMenuItemViewModel viewModel, ISessionService sessionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        // Every SetBinding path below is resolved against this view model, which all child
        // views inherit. nameof keeps a renamed property a compile error rather than a binding
        // that silently stops updating.
        BindingContext = _viewModel;
        // This replaces whatever InitializeComponent assigned to Content, so the page's layout
        // comes only from BuildContent.
        Content = BuildContent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Checked on every appearance, before any data loads, so a non-admin never triggers
        // InitializeAsync.
        if (!_sessionService.IsAdmin())
        {
            // The leading "//" makes this an absolute Shell route rather than a push onto the
            // current stack.
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        if (Shell.Current is AppShell appShell)
        {
            appShell.ToggleFlyout();
        }
    }
}
