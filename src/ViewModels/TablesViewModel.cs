/*
 * Runs the tables screen and its checkout dialog. It loads tables with their occupancy state,
 * sends the user to the home page to open or view a table's order, and takes payment for an
 * occupied table's open order. StartCheckoutAsync re-reads the order, fills the dialog amounts and
 * sets _checkoutTable and _checkoutOrderId. ConfirmPaymentAsync then validates cash, closes the
 * order, reloads the tables, and builds and prints a ticket. RetryPrintAsync reuses the
 * _lastTicket kept from that step, so checkout must be started before payment can be confirmed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Auth;
using RestaurantPosMAUI.Models.Tickets;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class TablesViewModel : ObservableObject
{
    /// <summary>
    /// True while InitializeAsync runs; reset in its finally block even if a database read throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isCheckoutOpen;

    [ObservableProperty]
    private bool _isTicketPreviewOpen;

    [ObservableProperty]
    private bool _isCheckoutBusy;

    [ObservableProperty]
    private string _checkoutError = string.Empty;

    /// <summary>
    /// Set separately from CheckoutError, and every path that writes an error message also sets
    /// this to true.
    /// </summary>
    [ObservableProperty]
    private bool _hasCheckoutError;

    [ObservableProperty]
    private string _checkoutTableLabel = string.Empty;

    [ObservableProperty]
    private string _checkoutOrderLabel = string.Empty;

    /// <summary>
    /// StartCheckoutAsync fills these three amounts from the order, and ConfirmPaymentAsync passes
    /// them unchanged to CloseOrderAsync.
    /// </summary>
    [ObservableProperty]
    private decimal _checkoutSubtotal;

    [ObservableProperty]
    private decimal _checkoutTaxAmount;

    [ObservableProperty]
    private decimal _checkoutTotal;

    /// <summary>
    /// The commands only ever set "EFECTIVO" or "TARJETA"; IsCashPayment and the cash checks
    /// compare against "EFECTIVO".
    /// </summary>
    [ObservableProperty]
    private string _selectedPaymentMethod = "EFECTIVO";

    /// <summary>
    /// Raw user text parsed in the current culture; its change handler raises CashChangeAmount.
    /// </summary>
    [ObservableProperty]
    private string _cashReceivedText = string.Empty;

    [ObservableProperty]
    private string _ticketPreviewText = string.Empty;

    [ObservableProperty]
    private string _printStatusMessage = string.Empty;

    [ObservableProperty]
    private bool _printFailed;

    [ObservableProperty]
    private string? _lastPrinterCode;

    private readonly DataBaseService _dataBaseService;
    private readonly HomeViewModel _homeViewModel;
    private readonly ISessionService _sessionService;
    private readonly ITicketService _ticketService;
    /// <summary>
    /// Works together with IsCheckoutBusy so a second confirmation is ignored while the first one
    /// is still awaiting.
    /// </summary>
    private bool _isConfirmingPayment;

    /// <summary>
    /// Set by StartCheckoutAsync and read later by ConfirmPaymentAsync; closing the dialog does not
    /// clear them.
    /// </summary>
    private RestaurantTableModel? _checkoutTable;
    private long? _checkoutOrderId;
    /// <summary>
    /// Kept after a sale so RetryPrintAsync can resend the same ticket without rebuilding it.
    /// </summary>
    private SaleTicket? _lastTicket;

    public ObservableCollection<RestaurantTableModel> Tables { get; } = [];
    public ObservableCollection<CheckoutLineItem> CheckoutLines { get; } = [];

    /// <summary>
    /// Recomputed on every read and not notified on their own, so InitializeAsync raises their
    /// change after refilling Tables.
    /// </summary>
    public int FreeTablesCount => Tables.Count(t => !t.IsOccupied);
    public int OccupiedTablesCount => Tables.Count(t => t.IsOccupied);
    public bool IsCashPayment => SelectedPaymentMethod == "EFECTIVO";

    /// <summary>
    /// For example, with a total of 45000, the text "50000" gives 5000 and "40000" gives 0 because
    /// of Math.Max. Text that cannot be parsed also gives 0, and NumberStyles.Number accepts the
    /// culture's thousands separators.
    /// </summary>
    public decimal CashChangeAmount
    {
        get
        {
            if (!decimal.TryParse(CashReceivedText, NumberStyles.Number, CultureInfo.CurrentCulture, out var received))
            {
                return 0m;
            }

            return Math.Max(0, received - CheckoutTotal);
        }
    }

    public TablesViewModel(DataBaseService dataBaseService, HomeViewModel homeViewModel, ISessionService sessionService, ITicketService ticketService)
    {
        _dataBaseService = dataBaseService;
        _homeViewModel   = homeViewModel;
        _sessionService  = sessionService;
        _ticketService   = ticketService;
    }

    /// <summary>
    /// The home view model's pending flush runs before any read, so the table states read
    /// afterwards come after it.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            await _homeViewModel.FlushPendingTableOrderAsync();

            var tables = await _dataBaseService.GetRestaurantTablesAsync();
            var states = await _dataBaseService.GetTableStatesAsync();

            Tables.Clear();
            foreach (var table in tables)
            {
                // When a table has no entry in states, TryGetValue leaves state null and
                // FromEntity receives null.
                states.TryGetValue(table.Id, out var state);
                Tables.Add(RestaurantTableModel.FromEntity(table, state));
            }

            StatusMessage = $"{FreeTablesCount} libres · {OccupiedTablesCount} ocupadas";
            OnPropertyChanged(nameof(FreeTablesCount));
            OnPropertyChanged(nameof(OccupiedTablesCount));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await InitializeAsync();

    /// <summary>
    /// Same body as OpenTableAsync; the only difference is the guard, which here admits only
    /// occupied tables.
    /// </summary>
    [RelayCommand]
    private async Task ViewOrderAsync(RestaurantTableModel? table)
    {
        if (table is null || !table.IsOccupied) return;
        await _homeViewModel.LoadOpenTableOrderAsync(table);
        await Shell.Current.GoToAsync("//MainPage");
    }

    [RelayCommand]
    private async Task OpenTableAsync(RestaurantTableModel? table)
    {
        if (table is null || table.IsOccupied) return;
        await _homeViewModel.LoadOpenTableOrderAsync(table);
        await Shell.Current.GoToAsync("//MainPage");
    }

    /// <summary>
    /// Re-reads the order instead of trusting the table's OpenOrderId, because it may have been
    /// closed since the list was loaded; in that case the list is reloaded.
    /// </summary>
    [RelayCommand]
    private async Task StartCheckoutAsync(RestaurantTableModel? table)
    {
        if (table is null || !table.IsOccupied || table.OpenOrderId is null)
        {
            return;
        }

        // Clears any error left from an earlier checkout before the dialog is filled again.
        HasCheckoutError = false;
        CheckoutError = string.Empty;
        _checkoutTable = table;
        _checkoutOrderId = table.OpenOrderId;

        var order = await _dataBaseService.GetOrderByIdAsync(table.OpenOrderId.Value);
        if (order is null || order.Status != OrderStatuses.Open)
        {
            await ShowToastSafeAsync("El pedido ya no está abierto.");
            await InitializeAsync();
            return;
        }

        var orderItems = await _dataBaseService.GetOrderItemsAsync(order.Id);
        // An order with no items shows a toast and leaves the dialog closed.
        if (orderItems.Length == 0)
        {
            await ShowToastSafeAsync("La mesa no tiene productos para cobrar.");
            return;
        }

        CheckoutLines.Clear();
        foreach (var item in orderItems)
        {
            CheckoutLines.Add(new CheckoutLineItem
            {
                Name       = item.Name,
                Quantity   = item.Quantity,
                UnitPrice  = item.Price,
                LineTotal  = item.Amount,
            });
        }

        CheckoutTableLabel = $"Mesa {table.Number} · {table.Name}";
        CheckoutOrderLabel = $"Pedido #{order.Id}";
        // The stored subtotal is used when positive, otherwise the item amounts are summed, e.g. 0
        // with items 12000 and 8000 gives 20000. The total uses TotalAmountPaid when positive,
        // otherwise subtotal plus tax, e.g. 20000 + 3800 = 23800.
        CheckoutSubtotal   = order.Subtotal > 0 ? order.Subtotal : orderItems.Sum(i => i.Amount);
        CheckoutTaxAmount  = order.TaxAmount;
        CheckoutTotal      = order.TotalAmountPaid > 0
            ? order.TotalAmountPaid
            : CheckoutSubtotal + CheckoutTaxAmount;
        SelectedPaymentMethod = "EFECTIVO";
        // Prefills the received amount with the total formatted as N0 (grouped, no decimals), so
        // the default change is 0.
        CashReceivedText      = CheckoutTotal.ToString("N0", CultureInfo.CurrentCulture);
        IsCheckoutOpen        = true;
    }

    /// <summary>
    /// Refills the received amount only when it is blank; leaving cash empties it through
    /// OnSelectedPaymentMethodChanged.
    /// </summary>
    [RelayCommand]
    private void SelectCashPayment()
    {
        SelectedPaymentMethod = "EFECTIVO";
        if (string.IsNullOrWhiteSpace(CashReceivedText))
        {
            CashReceivedText = CheckoutTotal.ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    [RelayCommand]
    private void SelectCardPayment() => SelectedPaymentMethod = "TARJETA";

    [RelayCommand]
    private void CloseCheckout() => IsCheckoutOpen = false;

    [RelayCommand]
    private async Task ConfirmPaymentAsync()
    {
        // Validation failures return before the busy flags are set, so they need no reset.
        if (_isConfirmingPayment || IsCheckoutBusy || _checkoutOrderId is null)
        {
            return;
        }

        if (CheckoutLines.Count == 0)
        {
            CheckoutError = "No hay productos para cobrar.";
            HasCheckoutError = true;
            return;
        }

        decimal? cashReceived = null;
        decimal? cashChange = null;
        if (SelectedPaymentMethod == "EFECTIVO")
        {
            // Cash must parse and cover the total, e.g. total 23800 and 25000 received gives 1200
            // change. Card payments leave both values null.
            if (!decimal.TryParse(CashReceivedText, NumberStyles.Number, CultureInfo.CurrentCulture, out var received)
                || received < CheckoutTotal)
            {
                CheckoutError = "El efectivo recibido debe ser mayor o igual al total.";
                HasCheckoutError = true;
                return;
            }

            cashReceived = received;
            cashChange = received - CheckoutTotal;
        }

        var session = await _sessionService.GetSessionAsync();
        // Falls back to a fixed name when there is no session.
        var username = session?.User.Username ?? "usuario";

        IsCheckoutBusy = true;
        _isConfirmingPayment = true;
        HasCheckoutError = false;

        try
        {
            // Checks again that the order is still open, because it may have been closed between
            // opening the dialog and confirming; the list is reloaded to show that.
            var order = await _dataBaseService.GetOrderByIdAsync(_checkoutOrderId.Value);
            if (order is null || order.Status != OrderStatuses.Open)
            {
                CheckoutError = "El pedido ya fue cerrado.";
                HasCheckoutError = true;
                await InitializeAsync();
                return;
            }

            var taxPercentage = order.TaxPercentage;
            // The amounts come from the dialog, while the tax percentage comes from the freshly
            // read order.
            var (closed, message) = await _dataBaseService.CloseOrderAsync(
                _checkoutOrderId.Value,
                SelectedPaymentMethod,
                username,
                CheckoutSubtotal,
                CheckoutTaxAmount,
                taxPercentage,
                CheckoutTotal,
                cashReceived,
                cashChange);

            // On failure the dialog stays open and shows the returned message.
            if (!closed)
            {
                CheckoutError = message ?? "No se pudo cerrar la venta.";
                HasCheckoutError = true;
                return;
            }

            IsCheckoutOpen = false;
            // The home page stops editing the paid table and goes back to the counter.
            if (_homeViewModel.SelectedTable?.Id == _checkoutTable?.Id)
                await _homeViewModel.CompleteCheckoutAsync();
            // Reloads the tables so the paid table appears free.
            await InitializeAsync();

            // Built from the closed order; null means the sale stands but no preview or print
            // follows.
            _lastTicket = await _ticketService.BuildFromOrderAsync(_checkoutOrderId.Value);

            if (_lastTicket is null)
            {
                await ShowToastSafeAsync("Venta registrada correctamente.");
                return;
            }

            // The preview opens before printing starts, and the print result only changes the
            // status text. An exception from here on is reported through CheckoutError even though
            // the order has already been closed.
            TicketPreviewText = string.Join(Environment.NewLine, _ticketService.FormatPreviewLines(_lastTicket));
            PrintStatusMessage = string.Empty;
            PrintFailed = false;
            IsTicketPreviewOpen = true;

            var (printed, printMessage, usedPrinterCode) = await _ticketService.PrintTicketAsync(_lastTicket);
            _lastPrinterCode = usedPrinterCode;
            if (printed)
            {
                PrintStatusMessage = usedPrinterCode is null
                    ? "Ticket enviado a la impresora."
                    : $"Ticket enviado a {usedPrinterCode}.";
                PrintFailed = false;
                return;
            }

            PrintStatusMessage = "Venta registrada correctamente, pero no fue posible imprimir el ticket.";
            PrintFailed = true;
            if (!string.IsNullOrWhiteSpace(printMessage))
            {
                PrintStatusMessage += $" {printMessage}";
            }
        }
        catch (Exception)
        {
            CheckoutError = "Ocurrió un error al confirmar el pago.";
            HasCheckoutError = true;
        }
        finally
        {
            IsCheckoutBusy = false;
            _isConfirmingPayment = false;
        }
    }

    /// <summary>
    /// Resends _lastTicket; does nothing until a confirmation has built a ticket.
    /// </summary>
    [RelayCommand]
    private async Task RetryPrintAsync()
    {
        if (_lastTicket is null)
        {
            return;
        }

        var (printed, printMessage, usedPrinterCode) = await _ticketService.PrintTicketAsync(_lastTicket);
        _lastPrinterCode = usedPrinterCode;
        if (printed)
        {
            PrintStatusMessage = usedPrinterCode is null
                ? "Ticket reenviado a la impresora."
                : $"Ticket reenviado a {usedPrinterCode}.";
            PrintFailed = false;
            return;
        }

        PrintFailed = true;
        PrintStatusMessage = "No fue posible imprimir el ticket.";
        if (!string.IsNullOrWhiteSpace(printMessage))
        {
            PrintStatusMessage += $" {printMessage}";
        }
    }

    [RelayCommand]
    private void CloseTicketPreview() => IsTicketPreviewOpen = false;

    /// <summary>
    /// IsCashPayment is computed, so it is raised here. Clearing the text for card also brings
    /// CashChangeAmount back to 0 through its own change handler.
    /// </summary>
    partial void OnSelectedPaymentMethodChanged(string value)
    {
        OnPropertyChanged(nameof(IsCashPayment));
        if (value != "EFECTIVO")
        {
            CashReceivedText = string.Empty;
        }
    }

    partial void OnCashReceivedTextChanged(string value) => OnPropertyChanged(nameof(CashChangeAmount));

    /// <summary>
    /// Toast errors are swallowed so a failed toast never stops the command that called it.
    /// </summary>
    private static async Task ShowToastSafeAsync(string message)
    {
        try
        {
            await Toast.Make(message, ToastDuration.Short).Show();
        }
        catch
        {
        }
    }
}
