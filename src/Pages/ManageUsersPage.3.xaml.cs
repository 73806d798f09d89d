using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Services.Auth;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ManageUsersPage : ContentPage
{
    /// <summary>
    /// The row buttons reach EditUserCommand and ToggleActiveCommand through this page's
    /// BindingContext.
    /// </summary>
    public UsersPageViewModel ViewModel { get; }

    public ManageUsersPage()
    {
        // BindingContext is set before InitializeComponent so bindings that read BindingContext
        // through the UsersPageRoot reference already see the view model.
        BindingContext = ViewModel = new UsersPageViewModel();
        InitializeComponent();
    }
}
