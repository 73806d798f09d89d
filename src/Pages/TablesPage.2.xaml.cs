using System.Windows.Input;
using CommunityToolkit.Maui.Converters;
using RestaurantPosMAUI.Helpers;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Pages;

public partial class TablesPage : ContentPage
{
    /// <summary>
    /// Every binding below uses a static lambda, so it cannot capture page state and only reads
    /// from the BindingContext given to it.
    /// </summary>
    public TablesPage(TablesViewModel viewModel)
    {
        // Setting the view model before InitializeComponent means the bindings built there resolve
        // against it from the start.
        this.BindingContext = viewModel;
        InitializeComponent();
        this.Title = LanguageHelper.Get("TablesTitle");
        // The binding source is set first; all the bindings below resolve their paths against this
        // view model.
        StatusLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.StatusMessage);
        RefreshButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.RefreshCommand);
        TablesCollectionView.SetBinding(ItemsView.ItemsSourceProperty, static (TablesViewModel vm) => vm.Tables);
        CheckoutOverlay.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCheckoutOpen);
        CheckoutTableLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutTableLabel);
        CheckoutOrderLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutOrderLabel);
        CheckoutItemsCollectionView.SetBinding(ItemsView.ItemsSourceProperty, static (TablesViewModel vm) => vm.CheckoutLines);
        CheckoutTotalLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutTotal, converter: (IValueConverter)GetStaticResource("PesoCurrency"), stringFormat: "Total: {0}");
        CashPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.SelectCashPaymentCommand);
        // TwoWay on both payment groups lets a radio choice write SelectedPaymentMethod back,
        // which keeps both labels and the cash panel in step.
        SelectCashPaymentButton.SetBinding(RadioButtonGroup.SelectedValueProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod, BindingMode.TwoWay);
        SelectedPaymentLabel1.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod);
        CardPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.SelectCardPaymentCommand);
        SelectCardPaymentButton.SetBinding(RadioButtonGroup.SelectedValueProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod, BindingMode.TwoWay);
        SelectedPaymentLabel2.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.SelectedPaymentMethod);
        CashPaymentPanel.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCashPayment);
        // TwoWay so the typed amount reaches CashReceivedText; the entry shows the raw text.
        CashReceivedEntry.SetBinding(Entry.TextProperty, static (TablesViewModel vm) => vm.CashReceivedText, BindingMode.TwoWay);
        CashChangeLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CashChangeAmount, converter: (IValueConverter)GetStaticResource("PesoCurrency"), stringFormat: "Vuelto: {0}");
        CheckoutErrorLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.CheckoutError);
        CheckoutErrorLabel.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.HasCheckoutError);
        CloseCheckoutButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.CloseCheckoutCommand);
        ConfirmPaymentButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.ConfirmPaymentCommand);
        // InvertedBoolConverter turns busy into disabled, so confirm cannot be pressed again while
        // a payment is in progress.
        ConfirmPaymentButton.SetBinding(VisualElement.IsEnabledProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy, converter: new InvertedBoolConverter());
        CheckoutBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy);
        CheckoutBusyIndicator.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsCheckoutBusy);
        TicketPreviewOverlay.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.IsTicketPreviewOpen);
        TicketPreviewLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.TicketPreviewText);
        PrintStatusLabel.SetBinding(Label.TextProperty, static (TablesViewModel vm) => vm.PrintStatusMessage);
        // Retry appears only while PrintFailed is true.
        RetryPrintButton.SetBinding(VisualElement.IsVisibleProperty, static (TablesViewModel vm) => vm.PrintFailed);
        RetryPrintButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.RetryPrintCommand);
        CloseTicketPreviewButton.SetBinding(Button.CommandProperty, static (TablesViewModel vm) => (ICommand)vm.CloseTicketPreviewCommand);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the tables show their current state on each visit.
        await ((TablesViewModel)BindingContext).InitializeAsync();
    }

    private void OnToggleMenuClicked(object? sender, EventArgs e)
    {
        // Does nothing unless the current shell is an AppShell.
        if (Shell.Current is AppShell app)
        {
            app.ToggleFlyout();
        }
    }
}
