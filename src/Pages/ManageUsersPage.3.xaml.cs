using RestaurantPosMAUI.Models.Auth;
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
    public ManageUsersViewModel ViewModel => _viewModel;
}
