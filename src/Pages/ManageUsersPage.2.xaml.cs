using Microsoft.Maui.Controls;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ManageUsersPage : ContentPage
{
    public ManageUsersPage(ManageUsersViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Loaded can fire again on reattach, reloading the list each time.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
