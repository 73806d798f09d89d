/*
 * Runs the checkout screen. LoadFromContext copies labels, amounts and cart lines from a shared
 * CheckoutContext into bindable properties, and the payment handlers keep the cash-received text
 * and the shown change up to date. ConfirmAsync validates the payment, then either closes the
 * table's existing open order or places a new order built from the cart. After that it clears the
 * context and shows and prints the ticket. The saved order id is kept so RetryPrintAsync can
 * rebuild and print the same ticket again.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Services;
using System.Globalization;
using System.Linq;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.ViewModels;

public partial class CheckoutViewModel : ObservableObject
{
    private readonly DataBaseService _dataBaseService;
    private readonly CheckoutContext _checkoutContext;
    private readonly HomeViewModel _homeViewModel;
    private readonly ISessionService _sessionService;
    private readonly ITicketService _ticketService;
    /// <summary>
    /// Set together with IsBusy while ConfirmAsync runs and cleared in its finally block; if either
    /// is true, a second confirm returns at once.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Id of the order saved by the latest confirm. It is reset to null when a confirm starts, so
    /// after a failed confirm RetryPrintAsync does nothing.
    /// </summary>
    private long? _closedOrderId;

    [ObservableProperty]
    private decimal _subtotal;

    [ObservableProperty]
    private decimal _taxAmount;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isTicketPreviewOpen;

    [ObservableProperty]
    private bool _printFailed;

    /// <summary>
    /// Computed on read, so it raises no change event of its own; LoadFromContext and
    /// OnSelectedPaymentMethodChanged raise it by name.
    /// </summary>
    public bool IsCashPayment => SelectedPaymentMethod == "EFECTIVO";

    public decimal CashChangeAmount
    {
        get
        {
            if (!decimal.TryParse(
                    CashReceivedText,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out var cashReceived))
            {
                return 0m;
            }

            // Text that does not parse in the current culture gives 0, and a shortfall is clamped
            // to 0 instead of going negative: with a total of 100, "80" shows 0 change and "120"
            // shows 20.
            return decimal.Max(0m, cashReceived - Total);
        }
    }

    [ObservableProperty]
    private string _headerTitle = "Cobrar venta";

    [ObservableProperty]
    private string _tableInfo = string.Empty;

    [ObservableProperty]
    private string _orderInfo = string.Empty;

    [ObservableProperty]
    private string _selectedPaymentMethod = "EFECTIVO";

    [ObservableProperty]
    private string _cashReceivedText = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _ticketPreviewText = string.Empty;

    [ObservableProperty]
    private string _printStatusMessage = string.Empty;

    /// <summary>
    /// A plain property, so assigning a new array raises nothing by itself; LoadFromContext raises
    /// the change explicitly.
    /// </summary>
    public CheckoutLineItem[] Lines { get; private set; } = [];

    public CheckoutViewModel(
        DataBaseService dataBaseService,
        CheckoutContext checkoutContext,
        HomeViewModel homeViewModel,
        ISessionService sessionService,
        ITicketService ticketService)
    {
        _dataBaseService = dataBaseService;
        _checkoutContext = checkoutContext;
        _homeViewModel = homeViewModel;
        _sessionService = sessionService;
        _ticketService = ticketService;
    }

    /// <summary>
    /// Takes the amounts from the context as they are, without recomputing them from the lines, and
    /// always resets the payment to cash with a prefilled amount.
    /// </summary>
    public void LoadFromContext()
    {
        HasError = false;
        ErrorMessage = string.Empty;
        IsTicketPreviewOpen = false;
        HeaderTitle = _checkoutContext.IsTableOrder ? "Cobrar mesa" : "Cobrar venta";
        TableInfo = _checkoutContext.IsTableOrder ? $"Mesa: {_checkoutContext.TableName}" : "Venta mostrador";
        OrderInfo = _checkoutContext.OpenOrderId.HasValue
            ? $"Pedido #{_checkoutContext.OpenOrderId}"
            : "Pedido nuevo";

        // Setting Total runs OnTotalChanged, which fills the cash text only when it is blank; the
        // explicit prefill further down replaces any text left by an earlier checkout.
        Subtotal = _checkoutContext.Subtotal;
        TaxAmount = _checkoutContext.TaxAmount;
        Total = _checkoutContext.Total;
        Lines = _checkoutContext.Items
            .Select(i => new CheckoutLineItem
            {
                Name = i.Name,
                Quantity = i.Quantity,
                UnitPrice = i.Price,
                LineTotal = i.Amount
            })
            .ToArray();

        SelectedPaymentMethod = "EFECTIVO";
        // This is formatted with the same culture that the parse uses, so the prefilled text reads
        // back as a number. It is rounded up to whole units, so it always covers the total: a total
        // of 42500.40 is prefilled as 42,501, which gives 0.60 change.
        CashReceivedText = Math.Ceiling(Total).ToString("N0", CultureInfo.CurrentCulture);
        // These are raised last, so bindings read the computed values only after Total, Lines and
        // the cash text hold their new values.
        OnPropertyChanged(nameof(Lines));
        OnPropertyChanged(nameof(IsCashPayment));
        OnPropertyChanged(nameof(CashChangeAmount));
    }

    /// <summary>
    /// Only fills an empty cash field while cash is selected, so an amount the user has typed is
    /// never replaced when the total changes.
    /// </summary>
    partial void OnTotalChanged(decimal value)
    {
        if (!IsCashPayment)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CashReceivedText))
        {
            CashReceivedText = Math.Ceiling(value).ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    partial void OnSelectedPaymentMethodChanged(string value)
    {
        // IsCashPayment derives from this property, so it must be raised here for bindings to see
        // the switch; going back to cash refills the amount only if the field was cleared.
        OnPropertyChanged(nameof(IsCashPayment));

        if (value == "EFECTIVO" && string.IsNullOrWhiteSpace(CashReceivedText))
        {
            CashReceivedText = Math.Ceiling(Total).ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    partial void OnCashReceivedTextChanged(string value)
    {
        // The change depends on this text, so raising it on each edit keeps the shown change
        // current while the user types.
        OnPropertyChanged(nameof(CashChangeAmount));
    }

    [RelayCommand]
    private void SelectCashPayment()
    {
        SelectedPaymentMethod = "EFECTIVO";

        // If cash was already selected, the setter above raises no change and its handler does not
        // run, so this check covers a blank field in that case.
        if (string.IsNullOrWhiteSpace(CashReceivedText))
        {
            CashReceivedText = Math.Ceiling(Total).ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    [RelayCommand]
    private void SelectCardPayment()
    {
        SelectedPaymentMethod = "TARJETA";
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (_isClosing || IsBusy)
        {
            return;
        }

        // An empty cart stops here, before any database call.
        if (_checkoutContext.Items.Length == 0)
        {
            ErrorMessage = "No hay productos para cobrar.";
            HasError = true;
            return;
        }

        decimal? cashReceived = null;
        decimal? cashChange = null;
        // A cash payment must parse and cover the total; for example, a total of 42500.40 with
        // 42501 received gives 0.60 change. For a card payment both cash values stay null and are
        // passed on as null.
        if (SelectedPaymentMethod == "EFECTIVO")
        {
            if (!decimal.TryParse(
                    CashReceivedText,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out var parsedReceived)
                || parsedReceived < Total)
            {
                ErrorMessage = "El efectivo recibido debe ser mayor o igual al total.";
                HasError = true;
                return;
            }

            cashReceived = parsedReceived;
            cashChange = parsedReceived - Total;
        }

        var username = _sessionService.CurrentSession?.User.Username ?? "usuario";

        // The flags are set before the first await, so a second tap during the database calls
        // stops at the guard; the finally block clears them on success, early return and exception
        // alike.
        IsBusy = true;
        _isClosing = true;
        _closedOrderId = null;
        try
        {
            // Only a table order that already has an open order id is closed in place; counter
            // sales and table orders without an id are saved as a new order.
            if (_checkoutContext.IsTableOrder && _checkoutContext.OpenOrderId.HasValue)
            {
                // The open order is persisted through HomeViewModel before CloseOrderAsync closes
                // it with the context's amounts and the cash values.
                await _homeViewModel.PersistOpenOrderAsync();
                var (isSuccess, errorMessage) = await _dataBaseService.CloseOrderAsync(
                    _checkoutContext.OpenOrderId.Value,
                    SelectedPaymentMethod,
                    username,
                    _checkoutContext.Subtotal,
                    _checkoutContext.TaxAmount,
                    _checkoutContext.TaxPercentage,
                    _checkoutContext.Total,
                    cashReceived,
                    cashChange);
                // Returning here leaves the context as it was, so the user can fix the problem and
                // confirm again.
                if (!isSuccess)
                {
                    ErrorMessage = errorMessage ?? "No se pudo cerrar la venta.";
                    HasError = true;
                    return;
                }

                _closedOrderId = _checkoutContext.OpenOrderId.Value;
                await _homeViewModel.CompleteCheckoutAsync();
            }
            else
            {
                // Each cart line becomes an OrderItem, and blank or whitespace-only notes are
                // stored as null.
                var items = _checkoutContext.Items
                    .Select(c => new OrderItem
                    {
                        ItemId = c.itemID,
                        Name = c.Name,
                        Icon = c.Icon,
                        Price = c.Price,
                        Quantity = c.Quantity,
                        Notes = string.IsNullOrWhiteSpace(c.Notes) ? null : c.Notes
                    })
                    .ToArray();

                // TotalItemsCount adds up quantities, not lines: 2 coffees and 3 rolls give 5.
                var order = new OrderModel
                {
                    OrderDate = DateTime.Now,
                    PaymentMode = SelectedPaymentMethod,
                    TotalAmountPaid = _checkoutContext.Total,
                    TotalItemsCount = items.Sum(i => i.Quantity),
                    SaleType = _checkoutContext.SaleType,
                    TableId = _checkoutContext.TableId,
                    Items = items
                };

                var (newOrderId, placeOrderError) = await _dataBaseService.PlaceOrderAsync(
                    order,
                    username,
                    _checkoutContext.Subtotal,
                    _checkoutContext.TaxAmount,
                    _checkoutContext.TaxPercentage,
                    cashReceived,
                    cashChange);
                // Success is judged by the absence of error text, not by the returned id.
                if (!string.IsNullOrEmpty(placeOrderError))
                {
                    ErrorMessage = placeOrderError;
                    HasError = true;
                    return;
                }

                _closedOrderId = newOrderId;
                await _homeViewModel.CompleteCheckoutAsync();
            }

            // The context is cleared only after the order is saved and HomeViewModel has completed
            // the checkout; any earlier exit leaves the cart intact.
            _checkoutContext.Clear();
            await ShowTicketAfterSaleAsync(_closedOrderId);
        }
        catch (Exception)
        {
            // Any exception in the try block lands here, including one raised while the ticket is
            // shown after the order has been saved.
            ErrorMessage = "Ocurrió un error al cobrar.";
            HasError = true;
        }
        finally
        {
            IsBusy = false;
            _isClosing = false;
        }
    }

    /// <summary>
    /// Without an order id or a buildable ticket, this shows a toast and navigates back. Otherwise
    /// it opens the preview and prints, and leaves navigating back to CloseTicketPreviewAsync.
    /// </summary>
    private async Task ShowTicketAfterSaleAsync(long? orderId)
    {
        if (orderId is null)
        {
            await ShowToastSafeAsync("Venta registrada correctamente.");
            await Shell.Current.GoToAsync("..");
            return;
        }

        var ticket = await _ticketService.BuildFromOrderAsync(orderId.Value);
        if (ticket is null)
        {
            await ShowToastSafeAsync("Venta registrada correctamente.");
            await Shell.Current.GoToAsync("..");
            return;
        }

        // The preview opens before printing starts, so the ticket is visible even if the print
        // fails.
        TicketPreviewText = string.Join(Environment.NewLine, _ticketService.FormatPreviewLines(ticket));
        PrintStatusMessage = string.Empty;
        PrintFailed = false;
        IsTicketPreviewOpen = true;

        // printerCode, when present, names the printer that was used and is shown in the status
        // message.
        var (printOk, printError, printerCode) = await _ticketService.PrintTicketAsync(ticket);
        if (printOk)
        {
            PrintStatusMessage = printerCode is null
                ? "Ticket enviado a la impresora."
                : $"Ticket enviado a {printerCode}.";
        }
        else
        {
            // PrintFailed tells the view that the print can be retried; the status message adds
            // the service's error text when there is any.
            PrintFailed = true;
            PrintStatusMessage = "Venta registrada correctamente, pero no fue posible imprimir el ticket.";
            if (!string.IsNullOrWhiteSpace(printError))
            {
                PrintStatusMessage += $" {printError}";
            }
        }
    }

    /// <summary>
    /// Builds the ticket again from the stored order id instead of keeping the earlier one. It does
    /// nothing, with no message, when there is no saved order or the ticket cannot be built.
    /// </summary>
    [RelayCommand]
    private async Task RetryPrintAsync()
    {
        if (_closedOrderId is null)
        {
            return;
        }

        var ticket = await _ticketService.BuildFromOrderAsync(_closedOrderId.Value);
        if (ticket is null)
        {
            return;
        }

        var (printOk, printError, printerCode) = await _ticketService.PrintTicketAsync(ticket);
        if (printOk)
        {
            PrintStatusMessage = printerCode is null
                ? "Ticket reenviado a la impresora."
                : $"Ticket reenviado a {printerCode}.";
            // A successful retry clears the failure flag set by the earlier attempt.
            PrintFailed = false;
        }
        else
        {
            PrintFailed = true;
            PrintStatusMessage = "No fue posible imprimir el ticket.";
            if (!string.IsNullOrWhiteSpace(printError))
            {
                PrintStatusMessage += $" {printError}";
            }
        }
    }

    [RelayCommand]
    private async Task CloseTicketPreviewAsync()
    {
        IsTicketPreviewOpen = false;
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        // Leaves the checkout context untouched, so the cart is still there after navigating back.
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Any exception from the toast is swallowed, so a toast that cannot be shown does not stop the
    /// navigation back that follows it.
    /// </summary>
    private static async Task ShowToastSafeAsync(string message)
    {
        try
        {
            await Toast.Make(message, ToastDuration.Short, 14).Show(CancellationToken.None);
        }
        catch
        {
        }
    }
}
