using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class ManageCategoryPage : ContentPage
{
    public ManageCategoryPage()
    {
        // Builds the XAML layout; OnToggleMenuClicked must exist for it to compile.
        InitializeComponent();
    }
}
