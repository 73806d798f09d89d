/*
 * Drives the cashier screen, where the cash register is opened and closed and manual cash
 * movements are recorded. InitializeAsync reads the register summary from the local database and
 * copies the open session and the pending totals into bindable properties and the Movements
 * collection. Every command that changes data writes locally first and then reloads through
 * InitializeAsync. Opening and closing also call the cloud API afterwards, but its result only
 * changes the toast text. Commands rely on IsAdmin and the totals cached by the last load, so
 * InitializeAsync must run before they mean anything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Services;

namespace RestaurantPosMAUI.ViewModels;

public partial class CashierViewModel : ObservableObject
{
    private readonly DataBaseService _dataBaseService;
    private readonly ISessionService _sessionService;
    private readonly IPosApiClient _posApiClient;
    /// <summary>
    /// Re-entry guards for the open and close commands. They are set before the first await and
    /// cleared in finally, so a second tap while a dialog is open returns at once.
    /// </summary>
    private bool _isClosingRegister;
    private bool _isOpeningRegister;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isAdmin;

    [ObservableProperty]
    private bool _hasOpenSession;

    [ObservableProperty]
    private long? _sessionId;

    [ObservableProperty]
    private string _sessionStatusLabel = "Sin caja abierta";

    [ObservableProperty]
    private string _sessionDetail = string.Empty;

    [ObservableProperty]
    private decimal _cashTotal;

    [ObservableProperty]
    private decimal _transferTotal;

    [ObservableProperty]
    private decimal _cardTotal;

    [ObservableProperty]
    private decimal _otherTotal;

    [ObservableProperty]
    private decimal _totalSales;

    [ObservableProperty]
    private decimal _manualIncome;

    [ObservableProperty]
    private decimal _manualExpense;

    [ObservableProperty]
    private decimal _withdrawals;

    [ObservableProperty]
    private decimal _expectedCash;

    [ObservableProperty]
    private int _salesCount;

    [ObservableProperty]
    private int _pendingMovementCount;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ObservableCollection<CashMovement> Movements { get; } = [];

    public CashierViewModel(
        DataBaseService dataBaseService,
        ISessionService sessionService,
        IPosApiClient posApiClient)
    {
        _dataBaseService = dataBaseService;
        _sessionService = sessionService;
        _posApiClient = posApiClient;
    }

    /// <summary>
    /// A call made while another load is running returns straight away without reloading. A save
    /// that lands during a load therefore shows up only on the next refresh.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (IsLoading)
            return;

        IsLoading = true;
        try
        {
            // IsAdmin is cached here and is only refreshed by this method. Until the first load it
            // stays false, so every admin command refuses to run.
            IsAdmin = _sessionService.IsAdmin();
            var summary = await _dataBaseService.GetCashRegisterSummaryAsync();
            var pending = summary.PendingTotals;

            HasOpenSession = summary.OpenSession is not null;
            SessionId = summary.OpenSession?.Id;
            // With no open session the status is passed as null, so the label comes from the
            // helper's no-session case.
            SessionStatusLabel = CashRegisterDisplay.GetStatusLabel(summary.OpenSession?.Status);
            SessionDetail = summary.OpenSession is null
                ? "Las ventas se registran igual aunque no haya caja abierta."
                : $"Período #{summary.OpenSession.Id} · abierta {summary.OpenSession.OpenedAt:dd/MM/yyyy HH:mm} por {summary.OpenSession.OpenedByUser}";

            CashTotal = pending.CashTotal;
            TransferTotal = pending.TransferTotal;
            CardTotal = pending.CardTotal;
            OtherTotal = pending.OtherTotal;
            TotalSales = pending.TotalSales;
            ManualIncome = pending.ManualIncome;
            ManualExpense = pending.ManualExpense;
            Withdrawals = pending.Withdrawals;
            ExpectedCash = pending.ExpectedCash;
            SalesCount = pending.SalesCount;
            // The pending count is the length of the movements array. CloseRegisterAsync uses it
            // to decide whether there is anything to settle.
            PendingMovementCount = pending.Movements.Length;

            // The collection is cleared and refilled in place rather than replaced, because the
            // property is get-only and the view stays bound to this instance.
            Movements.Clear();
            foreach (var movement in pending.Movements)
                Movements.Add(movement);

            // The message depends on the summary's own HasPendingMovements flag, while the number
            // inside it comes from the array length.
            StatusMessage = summary.HasPendingMovements
                ? $"{PendingMovementCount} movimiento(s) pendiente(s) de cierre"
                : "Sin movimientos pendientes de cierre";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task OpenRegisterAsync()
    {
        if (_isOpeningRegister)
            return;
        _isOpeningRegister = true;
        try
        {
            if (!IsAdmin)
            {
                await ShowToastSafeAsync("Solo un administrador puede abrir la caja.");
                return;
            }

            if (!await DisplayConfirmAsync(
                    "Abrir caja",
                    "¿Iniciar un nuevo período de caja? Los movimientos pendientes sin período se asociarán a esta caja.",
                    "Abrir",
                    "Cancelar"))
            {
                return;
            }

            // Yields once after the dialog returns, so pending UI work can run before the database
            // call starts.
            await Task.Yield();

            var session = _sessionService.CurrentSession;
            // Without a session, the open is recorded as "usuario" with an empty role and no
            // branch.
            var username = session?.User.Username ?? "usuario";
            var role = session?.User.Role ?? string.Empty;
            var branchId = session?.User.BranchId;
            // The local open must succeed before the API is called. On failure only the toast is
            // shown and nothing is sent to the cloud.
            var (ok, message) = await _dataBaseService.OpenCashRegisterSessionAsync(username, role, branchId);
            if (!ok)
            {
                await ShowToastSafeAsync(message ?? "No se pudo abrir la caja.");
                return;
            }

            // Nube opcional: no bloquea la operación local si la API no responde.
            var (syncOk, syncMessage) = await _posApiClient.OpenCashRegisterAsync();
            await ShowToastSafeAsync(
                syncOk ? "Período de caja abierto." : $"Caja abierta localmente. Sync: {syncMessage}");
            // Reloads on the main thread because InitializeAsync changes bound properties and the
            // ObservableCollection.
            await MainThread.InvokeOnMainThreadAsync(InitializeAsync);
        }
        catch (Exception)
        {
            await ShowToastSafeAsync("Ocurrió un error al abrir la caja.");
        }
        finally
        {
            _isOpeningRegister = false;
        }
    }

    [RelayCommand]
    private async Task AddManualIncomeAsync()
    {
        // Unlike closing, the manual movement commands don't require an open register.
        if (!IsAdmin)
        {
            await ShowToastSafeAsync("Solo un administrador puede registrar ingresos manuales.");
            return;
        }

        var amountText = await Shell.Current.DisplayPromptAsync("Ingreso manual", "Importe", keyboard: Keyboard.Numeric);
        // A cancelled or blank prompt, text that doesn't parse, zero and negative amounts all end
        // the command quietly, with no message.
        if (!TryParseAmount(amountText, out var amount))
            return;

        var concept = await Shell.Current.DisplayPromptAsync("Ingreso manual", "Concepto", initialValue: "Ingreso manual");

        // A blank or cancelled concept also abandons the entry, even though an amount was already
        // accepted.
        if (string.IsNullOrWhiteSpace(concept))
            return;

        await SaveManualMovementAsync(CashMovementTypes.Income, CashMovementCategories.ManualIncome, concept, amount, "EFECTIVO");
    }

    [RelayCommand]
    private async Task AddManualExpenseAsync()
    {
        if (!IsAdmin)
        {
            await ShowToastSafeAsync("Solo un administrador puede registrar egresos.");
            return;
        }

        var amountText = await Shell.Current.DisplayPromptAsync("Egreso", "Importe", keyboard: Keyboard.Numeric);
        if (!TryParseAmount(amountText, out var amount))
            return;

        var concept = await Shell.Current.DisplayPromptAsync("Egreso", "Concepto", initialValue: "Gasto");
        if (string.IsNullOrWhiteSpace(concept))
            return;

        await SaveManualMovementAsync(CashMovementTypes.Expense, CashMovementCategories.ManualExpense, concept, amount, "EFECTIVO");
    }

    [RelayCommand]
    private async Task AddWithdrawalAsync()
    {
        if (!IsAdmin)
        {
            await ShowToastSafeAsync("Solo un administrador puede registrar retiros.");
            return;
        }

        var amountText = await Shell.Current.DisplayPromptAsync("Retiro de efectivo", "Importe", keyboard: Keyboard.Numeric);
        if (!TryParseAmount(amountText, out var amount))
            return;

        // A withdrawal is saved as an Expense and differs from a manual expense only by its
        // category, with a fixed concept and no concept prompt.
        await SaveManualMovementAsync(CashMovementTypes.Expense, CashMovementCategories.Withdrawal, "Retiro de efectivo", amount, "EFECTIVO");
    }

    [RelayCommand]
    private async Task CloseRegisterAsync()
    {
        if (_isClosingRegister)
            return;
        _isClosingRegister = true;
        try
        {
            if (!IsAdmin)
            {
                await ShowToastSafeAsync("Solo un administrador puede cerrar la caja.");
                return;
            }

            if (!HasOpenSession)
            {
                await ShowToastSafeAsync("No hay una caja abierta para cerrar.");
                return;
            }

            // Closing requires at least one pending movement. An open session with nothing pending
            // can't be closed from here.
            if (PendingMovementCount == 0)
            {
                await ShowToastSafeAsync("No hay movimientos pendientes para liquidar en este período.");
                return;
            }

            // These values are captured before the prompt awaits, so the dialog text and the final
            // message use the same figures even if a refresh changes the properties meanwhile.
            var pendingCount = PendingMovementCount;
            var expectedCash = ExpectedCash;
            var countedText = await DisplayPromptAsync(
                "Cierre de caja",
                $"Período #{SessionId}\nMovimientos a liquidar: {pendingCount}\nEfectivo esperado: ${expectedCash:N0}\n\nDinero contado",
                Keyboard.Numeric);

            // Null means the prompt was cancelled or failed, since DisplayPromptAsync returns null
            // on any exception. In both cases nothing is closed.
            if (countedText is null)
                return; // canceló

            await Task.Yield();

            // A blank entry or unparseable text still closes the register, but with countedCash
            // null.
            decimal? countedCash = null;
            // Parsed with the current (es-AR) culture, so "12,5" is read as 12.5.
            if (!string.IsNullOrWhiteSpace(countedText) && decimal.TryParse(countedText, out var parsed))
                countedCash = parsed;

            var session = _sessionService.CurrentSession;
            var username = session?.User.Username ?? "usuario";
            var role = session?.User.Role ?? string.Empty;
            // The payload is built from the totals cached by the last load, not re-read from the
            // database. It is only used for the API call after a successful local close.
            var totals = new CashRegisterTotalsPayload
            {
                CashTotal = CashTotal,
                TransferTotal = TransferTotal,
                CardTotal = CardTotal,
                OtherTotal = OtherTotal,
                TotalSales = TotalSales,
                ManualIncome = ManualIncome,
                ManualExpense = ManualExpense,
                Withdrawals = Withdrawals,
                ExpectedCash = ExpectedCash,
                SalesCount = SalesCount,
                PendingMovementCount = pendingCount
            };

            var (ok, message) =
                await _dataBaseService.CloseCashRegisterAsync(username, role, countedCash);

            if (!ok)
            {
                await ShowToastSafeAsync(message ?? "No se pudo cerrar la caja.");
                return;
            }

            // Nube opcional: no bloquea el cierre local si la API no responde.
            var (syncOk, syncMessage) = await _posApiClient.CloseCashRegisterAsync(countedCash, totals);
            // The difference is counted minus expected. For example, 9500 counted against 10000
            // expected gives -500, shown as "$-500". Without a counted amount the difference is 0
            // and the message omits it.
            var diff = countedCash.HasValue
                ? countedCash.Value - expectedCash
                : 0m;

            var closeMessage = countedCash.HasValue
                ? $"Caja cerrada. {pendingCount} movimiento(s) liquidado(s). Diferencia: ${diff:N0}"
                : $"Caja cerrada. {pendingCount} movimiento(s) liquidado(s).";

            await ShowToastSafeAsync(
                syncOk
                    ? closeMessage
                    : $"{closeMessage} Sync: {syncMessage}");

            // Siguiente operación: resumen vacío + historial actualizado.
            await MainThread.InvokeOnMainThreadAsync(InitializeAsync);
        }
        catch (Exception)
        {
            // El movimiento de cierre ya puede estar guardado en SQLite aunque el frame de popup falle.
            await ShowToastSafeAsync("Ocurrió un error al cerrar la caja. El movimiento pudo haberse guardado parcialmente.");
        }
        finally
        {
            _isClosingRegister = false;
        }
    }

    /// <summary>
    /// Every manual movement goes through here and is attributed to the session's username, or to
    /// "usuario" when there is no session. A failure shows the database message or a generic one.
    /// Success triggers a full reload.
    /// </summary>
    private async Task SaveManualMovementAsync(
        string movementType,
        string category,
        string concept,
        decimal amount,
        string paymentMethod)
    {
        var session = _sessionService.CurrentSession;
        var username = session?.User.Username ?? "usuario";

        var (ok, message) = await _dataBaseService.AddManualCashMovementAsync(
            movementType,
            category,
            concept,
            amount,
            paymentMethod,
            username);

        if (!ok)
        {
            await ShowToastSafeAsync(message ?? "No se pudo guardar.");
            return;
        }

        await InitializeAsync();
    }

    /// <summary>
    /// Uses the current culture and accepts only strictly positive values. "150" gives 150 and
    /// true. "0", "-5", "abc" and blank text give false.
    /// </summary>
    private static bool TryParseAmount(string? text, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return decimal.TryParse(text, out amount) && amount > 0;
    }

    [RelayCommand]
    private async Task OpenHistoryAsync()
    {
        await Shell.Current.GoToAsync("CashCloseHistoryPage");
    }

    /// <summary>
    /// Returns false when there is no Shell or the alert throws, so callers treat both cases as a
    /// cancel.
    /// </summary>
    private static async Task<bool> DisplayConfirmAsync(
        string title,
        string message,
        string accept,
        string cancel)
    {
        try
        {
            if (Shell.Current is null)
                return false;

            return await Shell.Current.DisplayAlert(title, message, accept, cancel);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps Shell.DisplayPromptAsync with fixed OK and Cancel buttons and the default keyboard
    /// when none is given. A missing Shell or an exception yields null, the same as a user cancel.
    /// </summary>
    private static async Task<string?> DisplayPromptAsync(
        string title,
        string message,
        Keyboard? keyboard = null)
    {
        try
        {
            if (Shell.Current is null)
                return null;

            return await Shell.Current.DisplayPromptAsync(
                title,
                message,
                "OK",
                "Cancel",
                keyboard: keyboard ?? Keyboard.Default);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows a short toast with font size 14, switching to the main thread when called from
    /// elsewhere. If the toast throws, it falls back to a modal alert titled "Caja". Failures of
    /// that alert are swallowed, so callers never see an exception from this method.
    /// </summary>
    private static async Task ShowToastSafeAsync(string message)
    {
        try
        {
            var toast = Toast.Make(message, ToastDuration.Short, 14);
            if (MainThread.IsMainThread)
            {
                await toast.Show();
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () => await toast.Show());
        }
        catch (Exception)
        {
            try
            {
                if (Shell.Current is not null)
                    await Shell.Current.DisplayAlert("Caja", message, "OK");
            }
            catch
            {
                // último recurso silencioso
            }
        }
    }
}
