/*
 * Builds the page's XAML-defined view, then uses the constructor's view model as its binding
 * context.
 */
using RestaurantPosMAUI.ViewModels;

using Microsoft.Maui.Controls;

namespace RestaurantPosMAUI.Pages;

public partial class TrustDevicePage : ContentPage
{
    public TrustDevicePage(TrustDeviceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
