/*
 * Backs an order-history screen: it saves a checkout cart as an order, loads saved orders ten per
 * page, shows the items of the chosen order and reprints its ticket. Orders and their items come
 * from DataBaseService into the two observable collections, while ITicketService builds, formats
 * and prints tickets. The _isInitialized flag decides whether InitializeAsync reloads:
 * PlaceOrderAsync and RefreshAsync clear it, so the next call reloads from page 1. A reprint keeps
 * its ticket in _lastTicket so a retry can resend it without rebuilding.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Alerts;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Models.Tickets;
using RestaurantPosMAUI.Services;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using RestaurantPosMAUI.Pages;

namespace RestaurantPosMAUI.ViewModels
{
    public partial class OrderViewModel : ObservableObject
    {
        private readonly DataBaseService _dataBaseService;
        private readonly ITicketService _ticketService;
        private readonly ISessionService _sessionService;
        /// <summary>
        /// Holds the last ticket built by ReprintTicketAsync, for RetryPrintAsync; closing the
        /// preview does not clear it.
        /// </summary>
        private SaleTicket? _lastTicket;

        public ObservableCollection<Order> Orders { get; } = new();
        public ObservableCollection<OrderItem> SelectedOrderItems { get; } = new();

        [ObservableProperty]
        private Order? _selectedOrder;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _totalPages;

        [ObservableProperty]
        private int _totalCount;

        [ObservableProperty]
        private bool _isTicketPreviewOpen;

        [ObservableProperty]
        private string _ticketPreviewText = string.Empty;

        [ObservableProperty]
        private string _printStatusMessage = string.Empty;

        [ObservableProperty]
        private bool _printFailed;

        [ObservableProperty]
        private bool _isAdmin;

        /// <summary>
        /// False until the first load, and reset after a saved order or a refresh so the list is
        /// fetched again.
        /// </summary>
        private bool _isInitialized;
        private const int DefaultPageSize = 10;

        public OrderViewModel(DataBaseService dataBaseService, ITicketService ticketService, ISessionService sessionService)
        {
            _dataBaseService = dataBaseService;
            _ticketService = ticketService;
            _sessionService = sessionService;
        }

        /// <summary>
        /// Computed from CurrentPage, TotalPages and TotalCount, so LoadPageAsync raises its change
        /// by hand; for example page 2 of 5 with 43 orders gives "Página 2 de 5 (43)".
        /// </summary>
        public string PageInfo => TotalPages == 0 ? "Sin pedidos" : $"Página {CurrentPage} de {TotalPages} ({TotalCount})";

        /// <summary>
        /// Guarda el pedido en la base de datos.
        /// Devuelve true si se guardó correctamente.
        /// </summary>
        public async Task<bool> PlaceOrderAsync(
            CartModel[] cartItems,
            string paymentMethod,
            string username,
            string saleType,
            int? tableId,
            decimal subtotal,
            decimal taxAmount,
            int taxPercentage,
            decimal total)
        {
            // Blank or whitespace notes become null, so only real notes are stored.
            var orderItems = cartItems.Select(c => new OrderItem
            {
                Icon = c.Icon,
                ItemId = c.itemID,
                Name = c.Name,
                Price = c.Price,
                Quantity = c.Quantity,
                Notes = string.IsNullOrWhiteSpace(c.Notes) ? null : c.Notes
            }).ToArray();

            var order = new OrderModel
            {
                OrderDate = DateTime.Now,
                PaymentMode = paymentMethod,
                TotalAmountPaid = total,
                TotalItemsCount = orderItems.Sum(i => i.Quantity),
                SaleType = saleType,
                TableId = saleType == SaleTypes.Mesa ? tableId : null,
                Items = orderItems
            };

            var result = await _dataBaseService.PlaceOrderAsync(
                order,
                username,
                subtotal,
                taxAmount,
                taxPercentage);

            // A non-empty Error is an error message. The sale is treated as not saved.
            if (!string.IsNullOrEmpty(result.Error))
            {
                await ShowToastSafeAsync(result.Error);
                return false;
            }

            await ShowToastSafeAsync("Pedido realizado correctamente");

            // Forces the next InitializeAsync to reload, so the new order shows up in the history.
            _isInitialized = false;
            return true;
        }

        public async ValueTask InitializeAsync()
        {
            // Runs on every call, even when already loaded, so the admin check follows the current
            // session.
            IsAdmin = _sessionService.IsAdmin();

            if (_isInitialized)
                return;

            _isInitialized = true;
            CurrentPage = 1;
            await LoadPageAsync();
        }

        private async Task LoadPageAsync()
        {
            try
            {
                IsLoading = true;
                Orders.Clear();
                SelectedOrderItems.Clear();
                SelectedOrder = null;

                var page = await _dataBaseService.GetOrdersPagedAsync(CurrentPage, DefaultPageSize);
                TotalCount = page.TotalCount;
                // Makes sure there is at least one page whenever orders exist: a TotalCount of 3
                // with TotalPages reported as 0 gives 1, and an empty store gives 0.
                TotalPages = Math.Max(page.TotalPages, page.TotalCount != 0 ? 1 : 0);

                // When the current page is now past the end, for example page 4 after the total
                // drops to 3 pages, it moves to the last page and fetches again so the list is not
                // left empty.
                if (TotalPages > 0 && CurrentPage > TotalPages)
                {
                    CurrentPage = TotalPages;
                    page = await _dataBaseService.GetOrdersPagedAsync(CurrentPage, DefaultPageSize);
                    TotalCount = page.TotalCount;
                    TotalPages = Math.Max(page.TotalPages, page.TotalCount != 0 ? 1 : 0);
                }

                foreach (var order in page.Items)
                    Orders.Add(order);
            }
            finally
            {
                IsLoading = false;
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(PageInfo));
            }
        }

        [RelayCommand]
        private async Task SelectOrderAsync(Order? order)
        {
            if (order is null)
                return;

            // Set before the items are fetched, so the selection shows at once while its items
            // load.
            SelectedOrder = order;
            IsLoading = true;
            try
            {
                SelectedOrderItems.Clear();
                var items = await _dataBaseService.GetOrderItemsAsync(order.Id);
                foreach (var item in items)
                    SelectedOrderItems.Add(item);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Clearing the flag makes InitializeAsync load again, starting from page 1.
            _isInitialized = false;
            await InitializeAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoPrevious))]
        private async Task PreviousPageAsync()
        {
            // Checks the condition again when the command runs, in case it was called while a load
            // was in progress.
            if (!CanGoPrevious())
                return;

            // Change the page first, because LoadPageAsync reads CurrentPage to decide what to
            // fetch.
            CurrentPage--;
            await LoadPageAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoNext))]
        private async Task NextPageAsync()
        {
            if (!CanGoNext())
                return;

            CurrentPage++;
            await LoadPageAsync();
        }

        private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;
        private bool CanGoNext() => TotalPages > 0 && CurrentPage < TotalPages && !IsLoading;

        [RelayCommand]
        private async Task ReprintTicketAsync()
        {
            // Reprinting is limited to admins, using the IsAdmin value set by InitializeAsync.
            if (!IsAdmin)
            {
                await ShowToastSafeAsync("Solo un administrador puede reimprimir tickets.");
                return;
            }

            if (SelectedOrder == null)
            {
                await ShowToastSafeAsync("Seleccioná una venta.");
                return;
            }

            var ticket = await _ticketService.BuildFromOrderAsync(SelectedOrder.Id);
            if (ticket is null)
            {
                await ShowToastSafeAsync("No se pudo generar el ticket.");
                return;
            }

            // Kept before printing so RetryPrintAsync can resend this same ticket if printing
            // fails.
            _lastTicket = ticket;
            TicketPreviewText = string.Join(Environment.NewLine, _ticketService.FormatPreviewLines(ticket));
            PrintStatusMessage = string.Empty;
            PrintFailed = false;
            // The preview opens before printing is tried, so it stays visible with the status
            // message even when the printer fails.
            IsTicketPreviewOpen = true;

            var (success, error, printerCode) = await _ticketService.PrintTicketAsync(ticket);
            if (success)
            {
                // Names the printer when the service reports a printer code, otherwise uses a
                // general message.
                PrintStatusMessage = printerCode is null
                    ? "Ticket reenviado a la impresora."
                    : $"Ticket reenviado a {printerCode}.";
                PrintFailed = false;
            }
            else
            {
                PrintFailed = true;
                PrintStatusMessage = "No fue posible imprimir el ticket.";
                // Adds the service's error text only when it has some content.
                if (!string.IsNullOrWhiteSpace(error))
                    PrintStatusMessage += $" {error}";
            }
        }

        [RelayCommand]
        private async Task RetryPrintAsync()
        {
            // Does nothing until a reprint has built a ticket.
            if (_lastTicket is null)
                return;

            var (success, error, printerCode) = await _ticketService.PrintTicketAsync(_lastTicket);
            if (success)
            {
                PrintStatusMessage = printerCode is null
                    ? "Ticket reenviado a la impresora."
                    : $"Ticket reenviado a {printerCode}.";
                PrintFailed = false;
                return;
            }

            PrintFailed = true;
            PrintStatusMessage = "No fue posible imprimir el ticket.";
            if (!string.IsNullOrWhiteSpace(error))
                PrintStatusMessage += $" {error}";
        }

        [RelayCommand]
        private void CloseTicketPreview()
        {
            // Only hides the preview; the ticket and status stay, so retry still targets the same
            // ticket.
            IsTicketPreviewOpen = false;
        }

        /// <summary>
        /// Catches every exception from showing a toast, so a notice that fails to show cannot turn
        /// a saved order into an error; 14 is the text size.
        /// </summary>
        private static async Task ShowToastSafeAsync(string message)
        {
            try
            {
                await Toast.Make(message, ToastDuration.Short, 14).Show();
            }
            catch
            {
                // Silently ignore toast failures
            }
        }
    }
}
