using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.Helpers;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Shapes;

namespace RestaurantPosMAUI.Pages;

public partial class CashCloseHistoryPage : ContentPage
{
    public CashCloseHistoryPage()
    {
        InitializeComponent();

        try
        {
#if WINDOWS
            var windows = this.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            windows?.SetWindowMinSize(600, 800);
#endif
        }
        catch { }
    }
}
