namespace RestaurantPosMAUI.Pages;

public partial class CheckoutPage : ContentPage
{
    /// <summary>
    /// Bindings compile against CheckoutViewModel; the BindingContext is never set in this file.
    /// </summary>
    public CheckoutPage()
    {
        InitializeComponent();
    }
}
