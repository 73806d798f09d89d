using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _viewModel;

    public LoginPage(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Fills in the saved user and password, when "remember" was ticked at the last login.
        await _viewModel.InitializeAsync();
    }
}
