using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class MainPage : ContentPage
{
    private readonly HomeViewModel _viewModel;

    // The home view model is a singleton, so the cart and the sale context outlive the page.
    public MainPage(HomeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Only the page on screen answers the view model's focus requests.
        _viewModel.FocusBarcodeRequested += OnFocusBarcodeRequested;
        // Once the view model has loaded, each later appearance reloads the catalogue, so products
        // added, edited or deleted meanwhile show under "Todos" and in the search.
        if (_viewModel.Categories.Length > 0)
            await _viewModel.RefreshCatalogAsync();
        await _viewModel.InitializeAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _viewModel.FocusBarcodeRequested -= OnFocusBarcodeRequested;
    }

    private void OnFocusBarcodeRequested() => BarcodeEntry.Focus();

    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        if (Shell.Current is AppShell shell)
            shell.ToggleFlyout();
    }
}
