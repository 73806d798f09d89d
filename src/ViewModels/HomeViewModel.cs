/*
 * Runs the point-of-sale home screen: it loads categories, the full menu and the tables from
 * DataBaseService, filters the chosen category's items by search text and shows them 16 per page,
 * and keeps a cart whose subtotal, tax and total are recomputed whenever the cart changes. In
 * table mode the cart mirrors an open order in the database. Choosing a table loads or creates
 * that order and fills the cart from it, and cart edits write the whole cart back to that order,
 * one save at a time under a lock. In counter mode the cart stays local: a sale is recorded
 * directly through OrderViewModel, or the cart is handed to CheckoutContext before moving to the
 * checkout page. Many members, such as the properties behind the [ObservableProperty] fields and
 * the commands behind the [RelayCommand] methods, are generated by the MVVM toolkit.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Alerts;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels
{
    public partial class HomeViewModel : ObservableObject
    {
        private readonly DataBaseService _dataBaseService;
        private readonly OrderViewModel _orderViewModel;
        private readonly ISubscriptionStateService _subscriptionState;
        private readonly ISessionService _sessionService;
        private readonly CheckoutContext _checkoutContext;
        /// <summary>
        /// The full catalog, loaded at start-up and on refresh. The "all" category (Id 0) reuses it
        /// instead of querying the database again.
        /// </summary>
        private Data.MenuItem[] _allItems = Array.Empty<Data.MenuItem>();
        /// <summary>
        /// Items of the selected category before the search text is applied.
        /// </summary>
        private Data.MenuItem[] _categoryItems = Array.Empty<Data.MenuItem>();
        /// <summary>
        /// Category items that passed the search filter; ApplyPagination cuts the visible page from
        /// this array.
        /// </summary>
        private Data.MenuItem[] _filteredItems = Array.Empty<Data.MenuItem>();
        /// <summary>
        /// Id of the open table order the cart mirrors. While it is null nothing is saved, which
        /// lets the code clear or refill the cart without overwriting stored lines.
        /// </summary>
        private long? _activeOpenOrderId;
        /// <summary>
        /// Table whose order was last loaded into the cart. LoadOpenTableOrderAsync compares it
        /// with the new table to decide whether the previous table must be saved first.
        /// </summary>
        private int? _activeTableId;
        private CancellationTokenSource? _persistCts;
        /// <summary>
        /// Lets only one SyncOpenOrderItemsAsync call run at a time.
        /// </summary>
        private readonly SemaphoreSlim _persistLock = new(1, 1);
        /// <summary>
        /// Set while LoadOpenTableOrderAsync assigns SelectedTable itself, so
        /// OnSelectedTableChanged does not start a second load of the same order.
        /// </summary>
        private bool _suppressTableSelectionLoad;
        /// <summary>
        /// Item id and time of the last add through AddProductToCartAsync. The same item added
        /// again within 400 ms is ignored, which absorbs a double tap.
        /// </summary>
        private int _lastAddedItemId = -1;
        private DateTime _lastAddedUtc = DateTime.MinValue;
        /// <summary>
        /// Raised by each table-load request. A load that finds a newer value after waiting for the
        /// lock, or after the database call, stops, so only the latest request fills the cart.
        /// </summary>
        private int _loadOrderGeneration;
        /// <summary>
        /// Serializes table-order loads so two loads never clear and refill the cart at the same
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _tableLoadLock = new(1, 1);

        [ObservableProperty] public MenuCategoryModel[] _categories = Array.Empty<MenuCategoryModel>();
        /// <summary>
        /// The visible page of the filtered items, holding at most PageSize entries.
        /// </summary>
        [ObservableProperty] private Data.MenuItem[] _menuItems = Array.Empty<Data.MenuItem>();
        [ObservableProperty] private MenuCategoryModel? _selectedCategory;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _barcodeText = string.Empty;
        [ObservableProperty] private string _barcodeStatus = string.Empty;
        /// <summary>
        /// Starts in counter mode. Each change runs OnSelectedSaleTypeChanged.
        /// </summary>
        [ObservableProperty] private string _selectedSaleType = SaleTypes.Mostrador;
        [ObservableProperty] private RestaurantTableModel? _selectedTable;

        [ObservableProperty] private RestaurantTableModel[] _restaurantTables = Array.Empty<RestaurantTableModel>();

        public bool IsTableSelectorVisible => false;
        /// <summary>
        /// True only in table mode with a table chosen. It depends on two properties, so the change
        /// handlers raise its notification by hand.
        /// </summary>
        public bool IsTableOrderMode => SelectedSaleType == SaleTypes.Mesa && SelectedTable != null;
        public bool IsQuickCheckoutVisible => SelectedSaleType == SaleTypes.Mostrador;

        /// <summary>
        /// In table mode with a table chosen this shows that table's display name; otherwise it
        /// shows the counter label.
        /// </summary>
        public string SaleContextTitle =>
            SelectedSaleType == SaleTypes.Mesa && SelectedTable != null ? SelectedTable.DisplayName : "Mostrador";

        public bool ShowSwitchToCounter => IsTableOrderMode;
        public bool ShowSelectTable => SelectedSaleType == SaleTypes.Mostrador;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowTrialBanner))]
        private string? _trialBannerText;

        public bool ShowTrialBanner => !string.IsNullOrWhiteSpace(TrialBannerText);

        /// <summary>
        /// The skeleton placeholders appear only while loading and while the page is still empty.
        /// Changes to IsLoading and each new page raise this property again.
        /// </summary>
        public bool ShowProductSkeleton => IsLoading && MenuItems.Length == 0;

        /// <summary>
        /// With 35 items on the second page this reads "Página 2 de 3 (35)"; with no items it reads
        /// "Sin productos".
        /// </summary>
        public string PageInfo =>
            TotalPages == 0 ? "Sin productos" : $"Página {CurrentPage} de {TotalPages} ({TotalCount})";

        /// <summary>
        /// Decimal arithmetic, so a Subtotal of 250 with a TaxPercentage of 10 gives exactly 25,
        /// and Total is then 275.
        /// </summary>
        public decimal TaxAmount => Subtotal * TaxPercentage / 100m;

        public decimal Total => Subtotal + TaxAmount;

        /// <summary>
        /// While loading, the previous and next page commands are disabled through CanGoPrevious
        /// and CanGoNext.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        [NotifyPropertyChangedFor(nameof(ShowProductSkeleton))]
        private bool _isLoading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PageInfo))]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private int _currentPage = 1;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PageInfo))]
        [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
        private int _totalPages;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PageInfo))]
        private int _totalCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TaxAmount))]
        [NotifyPropertyChangedFor(nameof(Total))]
        private decimal _subtotal;

        /// <summary>
        /// Defaults to 10. A loaded table order with a positive rate replaces it, and so does the
        /// edit prompt, which accepts 0 to 100.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TaxAmount))]
        [NotifyPropertyChangedFor(nameof(Total))]
        private int _taxPercentage = 10;

        /// <summary>
        /// Eight placeholder slots for the skeleton view to repeat.
        /// </summary>
        public int[] SkeletonSlots { get; } = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// The constructor subscribes to this collection instance, so subtotal updates and saves
        /// follow changes made to it.
        /// </summary>
        public ObservableCollection<CartModel> CartItems { get; set; } = new();

        /// <summary>
        /// With 35 matching items this gives 3 pages: 16, 16 and 3 items.
        /// </summary>
        private const int PageSize = 16;
        /// <summary>
        /// Makes InitializeAsync do its work only once.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Raised so the view can move focus to the barcode entry, both on the F2 command and after
        /// each scan attempt.
        /// </summary>
        public event Action? FocusBarcodeRequested;

        /// <summary>
        /// Hooks cart changes and subscription-state changes, then shows the current trial banner
        /// text at once.
        /// </summary>
        public HomeViewModel(
            DataBaseService dataBaseService,
            OrderViewModel ordersViewModel,
            ISubscriptionStateService subscriptionState,
            ISessionService sessionService,
            CheckoutContext checkoutContext)
        {
            _dataBaseService = dataBaseService;
            _orderViewModel = ordersViewModel;
            _subscriptionState = subscriptionState;
            _sessionService = sessionService;
            _checkoutContext = checkoutContext;
            CartItems.CollectionChanged += CartItemsCollectionChanged;
            _subscriptionState.Changed += OnSubscriptionChanged;
            UpdateTrialBanner();
        }

        /// <summary>
        /// The banner is not set here; it updates through the Changed event once the refresh raises
        /// it.
        /// </summary>
        public async Task RefreshSubscriptionBannerAsync()
        {
            await _subscriptionState.RefreshAsync(CancellationToken.None);
        }

        /// <summary>
        /// The handler posts the update to the main thread, because TrialBannerText is bound to the
        /// UI.
        /// </summary>
        private void OnSubscriptionChanged()
        {
            MainThread.BeginInvokeOnMainThread(UpdateTrialBanner);
        }

        private void UpdateTrialBanner()
        {
            TrialBannerText = _subscriptionState.TrialBannerText;
        }

        /// <summary>
        /// These three values derive from SelectedSaleType and SelectedTable, so they are raised
        /// again after either one changes.
        /// </summary>
        private void NotifySaleContextChanged()
        {
            OnPropertyChanged(nameof(SaleContextTitle));
            OnPropertyChanged(nameof(ShowSwitchToCounter));
            OnPropertyChanged(nameof(ShowSelectTable));
        }

        /// <summary>
        /// Keeps each line's PropertyChanged subscription in step with the collection: removed
        /// lines are unhooked and added lines are hooked, so edits inside a line also reach the
        /// totals.
        /// </summary>
        private void CartItemsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (CartModel item in e.OldItems)
                    item.PropertyChanged -= OnCartItemPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (CartModel item in e.NewItems)
                    item.PropertyChanged += OnCartItemPropertyChanged;
            }

            // Every change, clearing included, recomputes the subtotal and asks for a save. The
            // save request returns at once unless a table order is active.
            RecalculateAmount();
            SchedulePersistOpenOrder();
        }

        /// <summary>
        /// Only edits that affect money or notes recompute the subtotal and save; changes to other
        /// properties, such as Name or Icon, are ignored.
        /// </summary>
        private void OnCartItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(CartModel.Price) or nameof(CartModel.Quantity)
                or nameof(CartModel.Amount) or nameof(CartModel.PriceText) or nameof(CartModel.Notes))
            {
                RecalculateAmount();
                SchedulePersistOpenOrder();
            }
        }

        /// <summary>
        /// Reloads the catalog and the tables but keeps the category list and the selection. The
        /// current category's items are rebuilt so the page shows fresh data; with no category
        /// selected the list is left as it is.
        /// </summary>
        public async Task RefreshCatalogAsync()
        {
            await _dataBaseService.EnsureCatalogIntegrityAsync();
            _allItems = await _dataBaseService.GetAllMenuItemsAsync();
            var tables = await _dataBaseService.GetRestaurantTablesAsync();
            RestaurantTables = tables.Select(t => RestaurantTableModel.FromEntity(t)).ToArray();

            if (SelectedCategory != null)
                await LoadCategoryItemsAsync();
        }

        public async ValueTask InitializeAsync()
        {
            // The flag is set before the first await, so a second call made while loading is still
            // running also returns at once.
            if (_isInitialized)
                return;

            _isInitialized = true;

            IsLoading = true;

            await _dataBaseService.EnsureCatalogIntegrityAsync();

            // Categorías
            var categories = await _dataBaseService.GetMenuCategoriesAsync();
            var mappedCategories = categories
                .Select(MenuCategoryModel.FromEntity)
                .ToArray();

            // The synthetic "all" category with Id 0 is selected by default and stands for the
            // whole catalog.
            var allCategory = new MenuCategoryModel
            {
                Id = 0,
                Name = "Todos",
                Icon = "meal.png",
                IsSelected = true
            };

            Categories = new[] { allCategory }.Concat(mappedCategories).ToArray();
            SelectedCategory = allCategory;

            // Catálogo completo
            _allItems = await _dataBaseService.GetAllMenuItemsAsync();
            // The first list is filled straight from the full catalog rather than through
            // LoadCategoryItemsAsync, which avoids a second database read.
            _categoryItems = _allItems;

            var tables = await _dataBaseService.GetRestaurantTablesAsync();
            RestaurantTables = tables.Select(t => RestaurantTableModel.FromEntity(t)).ToArray();

            CurrentPage = 1;
            ApplySearchFilter();

            IsLoading = false;
        }

        public async Task LoadOpenTableOrderAsync(RestaurantTableModel table)
        {
            // Saves the cart of the table that was active before, so its edits are stored before
            // the cart is refilled with the new table's lines.
            if (_activeTableId is int previousId && previousId != table.Id)
            {
                await PersistCurrentTableOrderAsync();
            }

            // The flag stops OnSelectedTableChanged from starting its own unawaited load; the load
            // runs awaited below instead.
            _suppressTableSelectionLoad = true;
            try
            {
                // The sale type is set before the table, so IsTableOrderMode becomes true as soon
                // as the table is assigned.
                SelectedSaleType = SaleTypes.Mesa;
                SelectedTable = table;
                await LoadOpenOrderForSelectedTableAsync();
            }
            finally
            {
                _suppressTableSelectionLoad = false;
            }

            // Raised again once the load has finished, so titles and buttons match the final
            // state.
            NotifySaleContextChanged();
        }

        /// <summary>
        /// Fills the cart from the selected table's open order. Example: the user taps table 3 and
        /// then table 5, and the loads take generations 1 and 2. When table 3's load gets the lock,
        /// or returns from the database, it sees generation 2 and stops, so the cart ends with
        /// table 5's lines.
        /// </summary>
        private async Task LoadOpenOrderForSelectedTableAsync()
        {
            if (SelectedTable is null)
                return;

            var generation = Interlocked.Increment(ref _loadOrderGeneration);
            // The table id is captured before waiting, so the recheck can spot a table that
            // changed in the meantime.
            var tableId = SelectedTable.Id;

            await _tableLoadLock.WaitAsync();
            try
            {
                if (generation != _loadOrderGeneration || SelectedTable?.Id != tableId)
                    return;

                // The order is created in the name of the session user, or "usuario" when no
                // session exists.
                var waiter = _sessionService.CurrentSession?.User.Username ?? "usuario";
                var order = await _dataBaseService.GetOrCreateOpenOrderForTableAsync(tableId, waiter);

                if (generation != _loadOrderGeneration || SelectedTable?.Id != tableId)
                    return;

                // Only a positive stored rate replaces the current one; an order stored with 0
                // keeps the rate already shown.
                if (order.TaxPercentage > 0)
                    TaxPercentage = order.TaxPercentage;

                // No order is active while the cart is refilled, so the Clear and the Adds below
                // save nothing over the stored lines.
                _activeOpenOrderId = null;
                CartItems.Clear();
                var lines = await _dataBaseService.GetOrderItemsAsync(order.Id);
                foreach (var line in lines)
                {
                    CartItems.Add(new CartModel
                    {
                        itemID = line.ItemId,
                        Name = line.Name,
                        Icon = line.Icon,
                        Price = line.Price,
                        Quantity = line.Quantity,
                        Notes = line.Notes ?? string.Empty,
                        OrderLineId = line.Id
                    });
                }

                // The order becomes active only after the refill, so later edits save to it.
                // During the Adds above, SchedulePersistOpenOrder returned early because the id
                // was null.
                _activeOpenOrderId = order.Id;
                _activeTableId = tableId;

                // A final recompute that runs after every line is in place and after TaxPercentage
                // may have changed.
                RecalculateAmount();
            }
            finally
            {
                _tableLoadLock.Release();
            }
        }

        /// <summary>
        /// Writes the full cart snapshot and its totals to the active table order. It does nothing
        /// in counter mode or when no order is active.
        /// </summary>
        public async Task PersistOpenOrderAsync()
        {
            if (_activeOpenOrderId == null || SelectedSaleType != SaleTypes.Mesa)
                return;

            // Saves run one at a time, each with the cart as it is when its turn comes, so an
            // older save never lands over a newer one.
            await _persistLock.WaitAsync();
            try
            {
                // Checked again after the lock, because the order may have been released while
                // this save was waiting, for example by checkout.
                if (_activeOpenOrderId is not { } orderId || SelectedSaleType != SaleTypes.Mesa)
                    return;
                await _dataBaseService.SyncOpenOrderItemsAsync(
                    orderId,
                    CartItems.ToArray(),
                    Subtotal,
                    TaxPercentage,
                    TaxAmount,
                    Total);
            }
            finally
            {
                _persistLock.Release();
            }
        }

        /// <summary>
        /// Drops any pending token and saves now, so a caller can await the write before leaving
        /// the screen.
        /// </summary>
        public async Task FlushPendingTableOrderAsync()
        {
            _persistCts?.Cancel();
            _persistCts = null;
            await PersistOpenOrderAsync();
        }

        private async Task PersistCurrentTableOrderAsync()
        {
            // Nothing is saved when no table order is active. PersistOpenOrderAsync additionally
            // requires table mode.
            if (_activeOpenOrderId == null)
                return;

            await PersistOpenOrderAsync();
        }

        /// <summary>
        /// Starts a save without awaiting it. The caller carries on while the save waits its turn
        /// on the lock.
        /// </summary>
        private void SchedulePersistOpenOrder()
        {
            if (_activeOpenOrderId == null || SelectedSaleType != SaleTypes.Mesa)
                return;
            _persistCts?.Cancel();
            _persistCts = null;
            _ = PersistOpenOrderAsync();
        }

        public async Task CompleteCheckoutAsync()
        {
            // The cart and the table context are reset, leaving a fresh counter sale.
            // The order is let go before the cart is emptied, so the empty cart is not saved onto it.
            _activeOpenOrderId = null;
            _activeTableId = null;
            CartItems.Clear();
            SelectedTable = null;
            // Setting the sale type runs OnSelectedSaleTypeChanged, which finds no active order
            // and so saves nothing.
            SelectedSaleType = SaleTypes.Mostrador;
            OnPropertyChanged(nameof(IsTableOrderMode));
            OnPropertyChanged(nameof(IsQuickCheckoutVisible));
        }

        /// <summary>
        /// Leaves table mode but keeps the table's order open. The save runs first, while still in
        /// table mode, because PersistOpenOrderAsync returns early once the type is counter.
        /// </summary>
        [RelayCommand]
        private async Task SwitchToCounterAsync()
        {
            if (!IsTableOrderMode)
                return;

            // Mantener la orden de mesa abierta; solo cambiar el contexto de venta
            await PersistCurrentTableOrderAsync();
            // Switching to counter releases the order and the table in OnSelectedSaleTypeChanged
            // before the cart is cleared, so the clear is not written to the table's order.
            SelectedSaleType = SaleTypes.Mostrador;
            // The table's lines stay in its order; the counter starts with an empty cart.
            CartItems.Clear();
        }

        /// <summary>
        /// Saves the table cart before moving to the tables page through an absolute Shell route.
        /// </summary>
        [RelayCommand]
        private async Task GoSelectTableAsync()
        {
            if (IsTableOrderMode)
                await PersistOpenOrderAsync();

            await Shell.Current.GoToAsync("//TablesPage");
        }

        /// <summary>
        /// Does nothing for the category already selected. It marks only the chosen category as
        /// selected, so the list can highlight it. First throws when the id is not in Categories.
        /// </summary>
        [RelayCommand]
        public async Task SelectCategory(int categoryId)
        {
            if (SelectedCategory?.Id == categoryId)
                return;

            foreach (var cat in Categories)
                cat.IsSelected = cat.Id == categoryId;

            SelectedCategory = Categories.First(c => c.Id == categoryId);

            // When the text was not empty, clearing it runs OnSearchTextChanged, which filters the
            // previous category's items once before LoadCategoryItemsAsync replaces them.
            SearchText = string.Empty;

            await LoadCategoryItemsAsync();
        }

        /// <summary>
        /// With no category selected, every list and counter is reset to empty. The "all" category
        /// uses the cached catalog; any other category is queried from the database.
        /// </summary>
        private async Task LoadCategoryItemsAsync()
        {
            if (SelectedCategory == null)
            {
                _categoryItems = Array.Empty<Data.MenuItem>();
                _filteredItems = Array.Empty<Data.MenuItem>();
                MenuItems = Array.Empty<Data.MenuItem>();
                TotalCount = 0;
                TotalPages = 0;
                CurrentPage = 1;
                OnPropertyChanged(nameof(PageInfo));
                OnPropertyChanged(nameof(ShowProductSkeleton));
                return;
            }

            Data.MenuItem[] categoryItems;

            if (SelectedCategory.Id == 0)
                categoryItems = _allItems;
            else
                categoryItems = await _dataBaseService.GetMenuItemsByCategoryAsync(SelectedCategory.Id);

            _categoryItems = categoryItems;
            CurrentPage = 1;
            ApplySearchFilter();
        }

        /// <summary>
        /// Filters by the trimmed search text across several fields, recomputes the counts and
        /// keeps CurrentPage within range. Example: on page 3 of 35 items, a search that leaves 10
        /// items gives 1 page, so the page becomes 1. With no matches TotalPages is 0 and the page
        /// stays at 1.
        /// </summary>
        private void ApplySearchFilter()
        {
            var query = (SearchText ?? string.Empty).Trim();
            _filteredItems = query.Length == 0
                ? _categoryItems
                : _categoryItems.Where(i => MatchesSearch(i, query)).ToArray();

            TotalCount = _filteredItems.Length;
            // For example, 33 items give 33 / 16 = 2.06, which rounds up to 3 pages.
            TotalPages = TotalCount == 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);

            if (TotalPages > 0 && CurrentPage > TotalPages)
                CurrentPage = TotalPages;
            if (CurrentPage < 1)
                CurrentPage = 1;

            ApplyPagination();
        }

        /// <summary>
        /// Cuts the current page from the filtered items. Page 3 skips 32 items and takes up to 16.
        /// The notifications below are raised by hand because assigning MenuItems alone does not
        /// refresh the paging state.
        /// </summary>
        private void ApplyPagination()
        {
            MenuItems = _filteredItems.Length == 0
                ? Array.Empty<Data.MenuItem>()
                : _filteredItems
                    .Skip((CurrentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToArray();

            PreviousPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PageInfo));
            OnPropertyChanged(nameof(ShowProductSkeleton));
        }

        /// <summary>
        /// An item matches when any listed field contains the query. The Id is compared as text, so
        /// "12" matches ids 12, 112 and 120.
        /// </summary>
        private static bool MatchesSearch(Data.MenuItem item, string query)
        {
            return Contains(item.Name, query)
                || Contains(item.Description, query)
                || Contains(item.Brand, query)
                || Contains(item.Barcode, query)
                || Contains(item.SkuLabel, query)
                || Contains(item.Id.ToString(), query)
                || Contains(item.Presentation, query)
                || Contains(item.CapacityLabel, query);
        }

        /// <summary>
        /// Null or blank fields never match. The comparison is ordinal and ignores case.
        /// </summary>
        private static bool Contains(string? value, string query) =>
            !string.IsNullOrWhiteSpace(value)
            && value.Contains(query, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each change of the text filters the items again in memory and returns to the first page.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            CurrentPage = 1;
            ApplySearchFilter();
        }

        /// <summary>
        /// Raises the properties derived from the sale type. On a switch to counter, it starts the
        /// current table save without awaiting it, then releases the order id, the table id and the
        /// table.
        /// </summary>
        partial void OnSelectedSaleTypeChanged(string value)
        {
            OnPropertyChanged(nameof(IsTableSelectorVisible));
            OnPropertyChanged(nameof(IsTableOrderMode));
            OnPropertyChanged(nameof(IsQuickCheckoutVisible));
            NotifySaleContextChanged();
            if (value == SaleTypes.Mostrador)
            {
                _ = PersistCurrentTableOrderAsync();
                _activeOpenOrderId = null;
                _activeTableId = null;
                // Clearing the table runs OnSelectedTableChanged, which loads nothing because the
                // new value is null.
                SelectedTable = null;
            }
        }

        /// <summary>
        /// Outside LoadOpenTableOrderAsync, choosing a table in table mode starts loading its order
        /// without awaiting it; the generation check drops stale loads.
        /// </summary>
        partial void OnSelectedTableChanged(RestaurantTableModel? value)
        {
            OnPropertyChanged(nameof(IsTableOrderMode));
            NotifySaleContextChanged();

            if (_suppressTableSelectionLoad)
                return;

            if (SelectedSaleType == SaleTypes.Mesa && value != null)
                _ = LoadOpenOrderForSelectedTableAsync();
        }

        partial void OnIsLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowProductSkeleton));
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        [RelayCommand(CanExecute = nameof(CanGoPrevious))]
        private void PreviousPage()
        {
            // Changing CurrentPage also re-evaluates both paging commands through the attributes
            // on its field.
            CurrentPage--;
            ApplyPagination();
        }

        [RelayCommand(CanExecute = nameof(CanGoNext))]
        private void NextPage()
        {
            CurrentPage++;
            ApplyPagination();
        }

        private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;
        /// <summary>
        /// With 3 pages, page 3 disables Next, and with 0 pages it is always disabled.
        /// </summary>
        private bool CanGoNext() => TotalPages > 0 && CurrentPage < TotalPages && !IsLoading;

        /// <summary>
        /// Shows the ready status and asks the view to focus the barcode entry.
        /// </summary>
        [RelayCommand]
        private void FocusBarcodeScanner()
        {
            BarcodeStatus = "Listo para escanear (F2)";
            FocusBarcodeRequested?.Invoke();
        }

        /// <summary>
        /// Looks up the trimmed code and adds the matching item to the cart. An unknown code keeps
        /// the text so it can be corrected; a match clears it. Focus always returns to the entry in
        /// the finally block for the next scan.
        /// </summary>
        [RelayCommand]
        private async Task AddByBarcodeAsync()
        {
            var code = (BarcodeText ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                BarcodeStatus = "Ingresá o escaneá un c\u00f3digo";
                FocusBarcodeRequested?.Invoke();
                return;
            }

            // IsLoading disables paging during the lookup.
            IsLoading = true;
            try
            {
                var item = await _dataBaseService.GetMenuItemByBarcodeAsync(code);
                if (item == null)
                {
                    BarcodeStatus = $"No encontrado: {code}";
                    return;
                }

                AddToCartInternal(item);
                BarcodeStatus = $"+ {item.Name}";
                BarcodeText = string.Empty;
            }
            finally
            {
                IsLoading = false;
                FocusBarcodeRequested?.Invoke();
            }
        }

        /// <summary>
        /// A command wrapper, so views can bind to the add directly.
        /// </summary>
        [RelayCommand]
        private Task AddToCartAsync(Data.MenuItem menuItem) => AddProductToCartAsync(menuItem);

        // Agregar Producto al Carrito
        public async Task AddProductToCartAsync(Data.MenuItem menuItem)
        {
            if (menuItem is null) return;

            var now = DateTime.UtcNow;
            if (menuItem.Id == _lastAddedItemId && (now - _lastAddedUtc).TotalMilliseconds < 400)
                return;

            _lastAddedItemId = menuItem.Id;
            _lastAddedUtc = now;

            AddToCartInternal(menuItem);

            // Toast de confirmacion 
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var toast = Toast.Make($"+ {menuItem.Name}", CommunityToolkit.Maui.Core.ToastDuration.Short);
                    await toast.Show();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps one line per item id. A new item starts a line with quantity 1, and a repeat
        /// raises the existing line's quantity.
        /// </summary>
        private void AddToCartInternal(Data.MenuItem menuItem)
        {
            var existing = CartItems.FirstOrDefault(c => c.itemID == menuItem.Id);
            if (existing is null)
            {
                Debug.WriteLine("New Item added");
                CartItems.Add(new CartModel
                {
                    itemID = menuItem.Id,
                    Icon = menuItem.DisplayImage,
                    HasProductImage = menuItem.HasProductImage,
                    Name = menuItem.Name,
                    Price = menuItem.Price,
                    Quantity = 1
                });
            }
            else
            {
                Debug.WriteLine("Existing increased by 1");
                existing.Quantity++;
            }
        }

        // Incrementar Cantidad
        [RelayCommand]
        private void IncreaseQuantity(CartModel cartItem)
        {
            cartItem.Quantity++;
            RecalculateAmount();
            SchedulePersistOpenOrder();
        }

        // Decrementar Cantidad
        [RelayCommand]
        private void DecreaseQuantity(CartModel cartItem)
        {
            cartItem.Quantity--;
            if (cartItem.Quantity == 0)
                CartItems.Remove(cartItem);
            RecalculateAmount();
            SchedulePersistOpenOrder();
        }

        [RelayCommand]
        private void RemoveItemFromCart(CartModel cartItem)
        {
            CartItems.Remove(cartItem);
            RecalculateAmount();
            SchedulePersistOpenOrder();
        }

        [RelayCommand]
        private async Task ClearCartAsync()
        {
            var confirm = await Shell.Current.DisplayAlert("Limpiar carrito", "¿Vaciar el pedido?", "Sí", "No");
            if (confirm)
            {
                CartItems.Clear();
                await PersistOpenOrderAsync();
            }
        }

        /// <summary>
        /// Sums each line's Amount. Setting Subtotal also refreshes TaxAmount and Total.
        /// </summary>
        private void RecalculateAmount()
        {
            Subtotal = CartItems.Sum(c => c.Amount);
        }

        [RelayCommand]
        private async Task EditTaxPercentageAsync()
        {
            var result = await Shell.Current.DisplayPromptAsync(
                title: "Impuesto",
                message: "Porcentaje de impuesto aplicable",
                accept: "OK",
                cancel: "Cancel",
                placeholder: "10",
                maxLength: -1,
                keyboard: Keyboard.Numeric,
                initialValue: TaxPercentage.ToString());

            if (string.IsNullOrWhiteSpace(result))
                return;

            // A negative percentage is no valid rate either.
            if (!int.TryParse(result, out int taxPercentageResult) || taxPercentageResult < 0)
            {
                await ShowToastSafeAsync("El porcentaje no es válido.");
                return;
            }

            if (taxPercentageResult > 100)
            {
                await ShowToastSafeAsync("El impuesto no puede ser mayor a 100.");
                return;
            }

            TaxPercentage = taxPercentageResult;
            SchedulePersistOpenOrder();
        }

        [RelayCommand]
        private async Task GoToCheckoutAsync()
        {
            if (CartItems.Count == 0)
            {
                await ShowToastSafeAsync("Agregá al menos un producto al carrito.");
                return;
            }

            if (SelectedSaleType == SaleTypes.Mesa && SelectedTable is null)
            {
                await ShowToastSafeAsync("Seleccioná el número de mesa.");
                return;
            }

            if (IsTableOrderMode)
                await PersistOpenOrderAsync();

            _checkoutContext.SetFromCart(
                SelectedSaleType,
                SelectedTable,
                _activeOpenOrderId,
                CartItems.ToArray(),
                Subtotal,
                TaxAmount,
                TaxPercentage,
                Total);

            await Shell.Current.GoToAsync("CheckoutPage");
        }

        [RelayCommand]
        private Task PlaceOrderCashAsync() => CheckoutQuickAsync("EFECTIVO");

        [RelayCommand]
        private Task PlaceOrderCardAsync() => CheckoutQuickAsync("TARJETA");

        /// <summary>Mostrador: registra sin ir a CheckoutPage (pago en efectivo o tarjeta).</summary>
        private async Task CheckoutQuickAsync(string paymentMethod)
        {
            if (SelectedSaleType != SaleTypes.Mostrador)
            {
                await GoToCheckoutAsync();
                return;
            }

            if (CartItems.Count == 0)
            {
                await ShowToastSafeAsync("Agregá al menos un producto al carrito.");
                return;
            }

            IsLoading = true;
            try
            {
                var waiter = _sessionService.CurrentSession?.User.Username ?? "usuario";
                var cart = CartItems.ToArray();
                var ok = await _orderViewModel.PlaceOrderAsync(
                    cart,
                    paymentMethod,
                    waiter,
                    SelectedSaleType,
                    null,
                    Subtotal,
                    TaxAmount,
                    TaxPercentage,
                    Total);

                if (ok)
                {
                    CartItems.Clear();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown as a toast, so the cart is kept for another try.
                System.Diagnostics.Debug.WriteLine($"[QuickCheckout] {ex}");
                await ShowToastSafeAsync("No se pudo registrar el pedido.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Shows a short toast on the main thread and swallows any error, so a message never breaks
        /// the calling flow.
        /// </summary>
        private static async Task ShowToastSafeAsync(string message)
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var toast = Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Short);
                    await toast.Show();
                });
            }
            catch
            {
            }
        }
    }
}
