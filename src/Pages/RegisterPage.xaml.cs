/*
 * Builds the registration page from its XAML and binds it to the supplied view model.
 */
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class RegisterPage : ContentPage
{
    public RegisterPage(RegisterViewModel viewModel)
    {
        InitializeComponent();
        // Bindings declared in the XAML read their values from this view model.
        BindingContext = viewModel;
    }
}
