using RestaurantPosMAUI.ViewModels;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.Pages;

public partial class CashierPage : ContentPage
{
    private readonly CashierViewModel _viewModel;
    private readonly ISessionService _sessionService;

    public CashierPage(CashierViewModel viewModel, ISessionService sessionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionService = sessionService;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Checked on every appearance and before InitializeAsync, so a non-admin is sent back
        // without loading drawer data.
        if (!_sessionService.IsAdmin())
        {
            await Shell.Current.DisplayAlert("Acceso restringido", "Solo un administrador puede gestionar la caja.", "OK");
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        // If the current shell is not an AppShell, the menu button does nothing.
        if (Shell.Current is AppShell shell)
        {
            shell.ToggleFlyout();
        }
    }
}
