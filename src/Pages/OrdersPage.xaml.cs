using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class OrdersPage : ContentPage
{
    private readonly OrderViewModel _ordersViewModel;

    public OrdersPage(OrderViewModel ordersVireModel)
    {
        InitializeComponent();
        // The rows are built in code, bound to the Order and OrderItem names.
        OrdersCollectionView.ItemTemplate = new DataTemplate(new mi { root = this }.LoadDataTemplate);
        OrderItemsCollectionView.ItemTemplate = new DataTemplate(new OrderItemTemplateBuilder { root = this }.LoadDataTemplate);
        _ordersViewModel = ordersVireModel;
        this.BindingContext = _ordersViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so orders reload on each visit to the page.
        await _ordersViewModel.RefreshCommand.ExecuteAsync(null);
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        // Does nothing unless the current shell is an AppShell.
        if (Shell.Current is AppShell app)
        {
            app.ToggleFlyout();
        }
    }
}
