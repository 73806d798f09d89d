/*
 * Shows a paged list of cash register closes and the movements of the close the user picks.
 * InitializeAsync, RefreshAsync and the page commands set CurrentPage and then call LoadPageAsync.
 * LoadPageAsync clears the selection, fetches one page of DefaultPageSize items and updates the
 * totals. SelectCloseAsync fills SelectedCloseMovements for one close. Both loads set IsLoading,
 * which blocks page navigation while it is true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPosMAUI.Data;
using System.Collections.ObjectModel;

namespace RestaurantPosMAUI.ViewModels
{
    public partial class CashCloseHistoryViewModel : ObservableObject
    {
        private readonly DataBaseService _dataBaseService;
        private const int DefaultPageSize = 10;

        public ObservableCollection<CashRegisterClose> Closes { get; } = new();
        public ObservableCollection<CashMovement> SelectedCloseMovements { get; } = new();

        [ObservableProperty]
        private CashRegisterClose? _selectedClose;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _totalPages;

        [ObservableProperty]
        private int _totalCount;

        [ObservableProperty]
        private bool _hasSelectedClose;

        /// <summary>
        /// PageInfo is computed from the paging properties, so LoadPageAsync raises its change
        /// notification by hand.
        /// </summary>
        public string PageInfo =>
            TotalPages == 0
                ? "Sin cierres registrados"
                : $"Página {CurrentPage} de {TotalPages} ({TotalCount})";

        public CashCloseHistoryViewModel(DataBaseService dataBaseService)
        {
            _dataBaseService = dataBaseService;
        }

        public async Task InitializeAsync()
        {
            CurrentPage = 1;
            await LoadPageAsync();
        }

        private async Task LoadPageAsync()
        {
            IsLoading = true;
            try
            {
                Closes.Clear();
                SelectedCloseMovements.Clear();
                // The selection is dropped on every page load, so the details never show a close
                // from another page.
                SelectedClose = null;
                HasSelectedClose = false;

                var page = await _dataBaseService.GetCashRegisterClosesPagedAsync(CurrentPage, DefaultPageSize);
                TotalCount = page.TotalCount;
                // There is at least one page whenever any close exists, even if the service
                // reports zero pages. With no closes, TotalPages stays 0.
                TotalPages = Math.Max(page.TotalPages, page.TotalCount != 0 ? 1 : 0);

                // A page past the end is clamped. If the service reports 3 pages while CurrentPage
                // is 5, CurrentPage becomes 3 and that page is fetched again.
                if (TotalPages > 0 && CurrentPage > TotalPages)
                {
                    CurrentPage = TotalPages;
                    page = await _dataBaseService.GetCashRegisterClosesPagedAsync(CurrentPage, DefaultPageSize);
                    TotalCount = page.TotalCount;
                    TotalPages = Math.Max(page.TotalPages, page.TotalCount != 0 ? 1 : 0);
                }

                foreach (var item in page.Items)
                    Closes.Add(item);
            }
            finally
            {
                IsLoading = false;
                // The buttons depend on IsLoading, CurrentPage and TotalPages, so they are
                // re-evaluated after every load, even a failed one.
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(PageInfo));
            }
        }

        [RelayCommand]
        private async Task SelectCloseAsync(CashRegisterClose? close)
        {
            // A null parameter is ignored and keeps the existing selection.
            if (close == null) return;

            SelectedClose = close;
            HasSelectedClose = true;
            IsLoading = true;

            try
            {
                SelectedCloseMovements.Clear();
                var movements = await _dataBaseService.GetCashMovementsByCloseIdAsync(close.Id);
                foreach (var movement in movements)
                    SelectedCloseMovements.Add(movement);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            CurrentPage = 1;
            await LoadPageAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoPrevious))]
        private async Task PreviousPageAsync()
        {
            // This check is repeated because the command can still be executed directly during
            // another load.
            if (!CanGoPrevious()) return;
            CurrentPage--;
            await LoadPageAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoNext))]
        private async Task NextPageAsync()
        {
            if (!CanGoNext()) return;
            CurrentPage++;
            await LoadPageAsync();
        }

        private bool CanGoPrevious() => CurrentPage > 1 && !IsLoading;
        /// <summary>
        /// With no closes, TotalPages is 0, so Next stays disabled.
        /// </summary>
        private bool CanGoNext() => TotalPages > 0 && CurrentPage < TotalPages && !IsLoading;
    }
}
