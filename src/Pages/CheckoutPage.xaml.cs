using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class CheckoutPage : ContentPage
{
    private readonly CheckoutViewModel _viewModel;

    /// <summary>
    /// Bindings compile against CheckoutViewModel, which DI hands to the page.
    /// </summary>
    public CheckoutPage(CheckoutViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each visit shows the sale that the home page handed over.
        _viewModel.LoadFromContext();
    }
}
