/*
 * Exercises the cash register page and the close history page of a signed-in app. Taps on the real
 * pages are mixed with direct DataBaseService calls that seed sales, movements and closes. Pages
 * load on appearing, so each test waits on view-model flags such as IsLoading before reading
 * values. Dialog answers are queued with Answer before the tap that raises them. The app's toasts,
 * its dialogs and the in-memory cloud data are then checked against the local figures.
 */
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.ViewModels;
using static RestaurantPosMAUI.Tests.TestApp;

namespace RestaurantPosMAUI.Tests;

public class CashTests
{
    /// <summary>
    /// Collects the text of every Label under root in visual-tree order, to check what a page or a
    /// single list row actually renders.
    /// </summary>
    private static string[] Texts(Element root) =>
        root.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToArray();

    /// <summary>
    /// Records a one-item counter sale by "ana", paid in full with the given method. The amount
    /// counts toward that method's total and, for EFECTIVO, toward the expected cash.
    /// </summary>
    private static Task Sell(DataBaseService db, string method, decimal total) =>
        db.PlaceOrderAsync(new OrderModel
        {
            PaymentMode = method,
            TotalAmountPaid = total,
            SaleType = "MOSTRADOR",
            Items = new[] { new OrderItem { ItemId = 1, Name = "Agua mineral sin gas", Price = total, Quantity = 1 } }
        }, "ana", total, 0, 0);

    /// <summary>Signs in and waits for the home page's first load, which the shell shows first.</summary>
    private static async Task<TestApp> SignInAsync(string role = "ADMIN")
    {
        var app = await TestApp.StartAsync();
        await app.SignInAsync(role);
        var home = app.Get<HomeViewModel>();
        await app.WaitUntilAsync(() => home.Categories.Length > 0 && !home.IsLoading);
        return app;
    }

    /// <summary>An admin signs in and opens the cash page from the menu's route; it loads on appearing.</summary>
    private static async Task<(TestApp App, CashierPage Page, CashierViewModel Vm)> OpenCashPageAsync()
    {
        var app = await SignInAsync();
        var page = await app.GoToAsync<CashierPage>("//CashierPage");
        var vm = (CashierViewModel)page.BindingContext;
        // Navigation returns before the appearing load finishes, so both flags are awaited.
        await app.WaitUntilAsync(() => vm.IsAdmin && !vm.IsLoading);
        return (app, page, vm);
    }

    [Fact]
    public async Task Cash_page_shows_status_totals_by_method_expected_cash_and_pending_movements()
    {
        var (app, page, vm) = await OpenCashPageAsync();
        await using var _ = app;
        // With nothing opened yet, the page reports no register and an empty movement list.
        Assert.Equal(("Sin caja abierta", "Sin movimientos pendientes de cierre", 0), (vm.SessionStatusLabel, vm.StatusMessage, vm.Movements.Count));
        await app.TapAsync(page, "☰");
        Assert.True(app.Shell!.FlyoutIsPresented);
        app.Shell.FlyoutIsPresented = false;
        var db = app.Get<DataBaseService>();
        // The data is written straight to the local database behind the page, so the figures only
        // appear after the "Actualizar" tap reloads them.
        await db.OpenCashRegisterSessionAsync("ana", "ADMIN");
        await Sell(db, "EFECTIVO", 5000m);
        await Sell(db, "TARJETA", 2000m);
        await Sell(db, "TRANSFERENCIA", 1500m);
        await db.AddManualCashMovementAsync("EGRESO", "RETIRO", "Retiro de efectivo", 700m, "EFECTIVO", "ana");

        await app.TapAsync(page, "Actualizar");

        // Worked numbers: total sales are 5000 + 2000 + 1500 = 8500. Expected cash counts only
        // EFECTIVO, so it is 5000 minus the 700 withdrawal = 4300. The three sales plus the
        // withdrawal make 4 pending movements.
        Assert.Equal(("Caja abierta", 5000m, 1500m, 2000m, 8500m, 4300m, 4), (vm.SessionStatusLabel, vm.CashTotal, vm.TransferTotal, vm.CardTotal, vm.TotalSales, vm.ExpectedCash, vm.PendingMovementCount));
        Assert.Equal("4 movimiento(s) pendiente(s) de cierre", vm.StatusMessage);
        Assert.StartsWith($"Período #{vm.SessionId} · abierta", vm.SessionDetail);
        // Movements are listed newest first, so the withdrawal added last sits at index 0.
        Assert.Equal("Retiro de efectivo", vm.Movements[0].Concept);
        Assert.Contains("$ 4.300", Texts(page));
        // Row finds the rendered row bound to that movement. Its labels show the concept, the
        // method and the amount.
        Assert.Equal(new[] { "Retiro de efectivo", "EFECTIVO", "$ 700" }, Texts(Row(Find<CollectionView>(page), vm.Movements[0])));
    }

    [Theory]
    [InlineData(false, "Período de caja abierto.")]
    [InlineData(true, "Caja abierta localmente. Sync: Ya hay una caja abierta en esta sucursal.")]
    public async Task Opening_the_register_syncs_to_the_cloud_and_keeps_a_local_open_when_sync_fails(bool openInCloud, string toast)
    {
        var (app, page, vm) = await OpenCashPageAsync();
        await using var _ = app;
        var admin = app.Cloud.Data.Users.Last();
        // A register already open in the cloud for the admin's branch makes the sync fail, while
        // the local open still succeeds; the second toast reports this.
        if (openInCloud)
            app.Cloud.Data.CashRegisters.Add(new PosCloudApi.CashRegister { Id = 999, CompanyId = admin.CompanyId, BranchId = admin.BranchId!.Value });

        app.Answer(true);
        await app.TapAsync(page, "Abrir caja");

        Assert.Equal((toast, true, "Caja abierta"), (app.Toasts[^1], vm.HasOpenSession, vm.SessionStatusLabel));
        Assert.StartsWith("[alert] Abrir caja:", app.Dialogs[^1]);
        var register = Assert.Single(app.Cloud.Data.CashRegisters);
        // When sync fails, the only cloud register is the pre-seeded one, which has no opener.
        // Otherwise the new cloud register carries the admin's username.
        Assert.Equal(openInCloud ? "" : admin.Username, register.OpenedByUser);
        Assert.False(Find<Button>(page, b => b.Text == "Abrir caja").IsEnabled);

        // A second open (the command, as the disabled button can't be tapped) is refused.
        app.Answer(true);
        await vm.OpenRegisterCommand.ExecuteAsync(null);
        // The refusal names the local session that is already open, and no cloud register is
        // added.
        Assert.StartsWith($"Ya existe la caja #{vm.SessionId} abierta", app.Toasts[^1]);
        Assert.Single(app.Cloud.Data.CashRegisters);
    }

    [Fact]
    public async Task Manual_income_expense_and_withdrawal_are_recorded_and_empty_or_zero_amounts_refused()
    {
        var (app, page, vm) = await OpenCashPageAsync();
        await using var _ = app;

        // Amounts are typed with a comma for decimals and a dot for thousands, so "12,5" is 12.5
        // and "1.500,50" is 1500.50. Ingreso and Egreso ask for a concept after the amount; Retiro
        // does not.
        app.Answer("12,5", "Propina");
        await app.TapAsync(page, "Ingreso");
        app.Answer("1.500,50", "Hielo");
        await app.TapAsync(page, "Egreso");
        app.Answer("300");
        await app.TapAsync(page, "Retiro");
        // An empty answer, a zero amount and a cancelled prompt (null) are each refused and record
        // nothing.
        app.Answer("");
        await app.TapAsync(page, "Ingreso");
        app.Answer("0");
        await app.TapAsync(page, "Egreso");
        app.Answer((object?)null);
        await app.TapAsync(page, "Retiro");

        // Worked numbers with no sales: 12.5 - 1500.50 - 300 = -1788 expected cash, from the three
        // accepted movements.
        Assert.Equal((12.5m, 1500.50m, 300m, -1788m, 3), (vm.ManualIncome, vm.ManualExpense, vm.Withdrawals, vm.ExpectedCash, vm.PendingMovementCount));
        // Movements are listed newest first, the reverse of the order they were entered.
        Assert.Equal(new[] { "RETIRO", "EGRESO_MANUAL", "INGRESO_MANUAL" }, vm.Movements.Select(m => m.Category));
        Assert.Equal(new[] { "Retiro de efectivo", "Hielo", "Propina" }, vm.Movements.Select(m => m.Concept));
        // The queued answers add up to eight prompts: two each for Ingreso and Egreso, one for
        // Retiro, and one for each refused entry.
        Assert.Equal(8, app.Dialogs.Count(d => d.StartsWith("[prompt]")));
    }

    [Fact]
    public async Task Closing_with_counted_cash_stores_and_shows_the_difference_settles_movements_and_syncs()
    {
        var (app, page, vm) = await OpenCashPageAsync();
        await using var _ = app;
        var db = app.Get<DataBaseService>();
        app.Answer(true);
        await app.TapAsync(page, "Abrir caja");
        // Closing a just-opened register with nothing pending is refused with a toast.
        await app.TapAsync(page, "Cierre caja");
        Assert.Equal("No hay movimientos pendientes para liquidar en este período.", app.Toasts[^1]);
        await Sell(db, "EFECTIVO", 5000m);
        app.Answer("1000", "Cambio");
        await app.TapAsync(page, "Ingreso");

        // The counted cash "5.950,5" is 5950.5. Expected cash is the 5000 cash sale plus the 1000
        // income, so 6000, and the difference is -49.5. The toast rounds it to $-50, while the
        // stored close and the cloud keep -49.5.
        app.Answer("5.950,5");
        await app.TapAsync(page, "Cierre caja");

        Assert.StartsWith("[prompt] Cierre de caja: Período #", app.Dialogs[^1]);
        Assert.Contains("Efectivo esperado: $6.000", app.Dialogs[^1]);
        Assert.Equal("Caja cerrada. 2 movimiento(s) liquidado(s). Diferencia: $-50", app.Toasts[^1]);
        var close = Assert.Single((await db.GetCashRegisterClosesPagedAsync(1, 10)).Items);
        Assert.Equal((6000m, 5950.5m, -49.5m, 2), (close.ExpectedCash, close.CountedCash, close.CashDifference, close.MovementCount));
        // Every movement of the close points back to it through SettledInCloseId.
        Assert.All(await db.GetCashMovementsByCloseIdAsync(close.Id), m => Assert.Equal(close.Id, m.SettledInCloseId));
        // After the close, the page shows no open session, no movements and zero expected cash.
        Assert.Equal((false, 0, 0m), (vm.HasOpenSession, vm.Movements.Count, vm.ExpectedCash));
        var register = Assert.Single(app.Cloud.Data.CashRegisters);
        Assert.Equal((5950.5m, -49.5m, 2), (register.CountedCash, register.Difference, register.Totals!.PendingMovementCount));
        Assert.NotNull(register.ClosedAtUtc);
    }

    [Fact]
    public async Task Close_history_is_newest_first_paged_and_a_close_shows_its_settled_movements()
    {
        var (app, cashPage, cashVm) = await OpenCashPageAsync();
        await using var _ = app;
        var db = app.Get<DataBaseService>();
        // Eleven open, sell and close cycles give sales of 100 up to 1100. Only the last cycle
        // gets a 50 expense and a counted 1000, so its difference is 1000 - (1100 - 50) = -50. The
        // other closes are made with no count.
        for (var i = 1; i <= 11; i++)
        {
            await db.OpenCashRegisterSessionAsync("ana", "ADMIN");
            await Sell(db, "EFECTIVO", 100m * i);
            if (i == 11)
                await db.AddManualCashMovementAsync("EGRESO", "EGRESO_MANUAL", "Hielo", 50m, "EFECTIVO", "ana");
            await db.CloseCashRegisterAsync("ana", "ADMIN", i == 11 ? 1000m : null);
        }

        await app.TapAsync(cashPage, "Historial de cierres");
        var page = Assert.IsType<CashCloseHistoryPage>(app.Shell!.CurrentPage);
        var vm = (CashCloseHistoryViewModel)page.BindingContext;
        await app.WaitUntilAsync(() => vm.TotalCount == 11 && !vm.IsLoading);

        // With ten closes per page, 11 closes make two pages. The first page is led by the newest
        // close, with 1100 in sales.
        Assert.Equal(("Página 1 de 2 (11)", 10, 1100m), (vm.PageInfo, vm.Closes.Count, vm.Closes[0].TotalSales));
        // In newest-first order, each close is no older than the next one and has a higher Id.
        Assert.True(vm.Closes.Zip(vm.Closes.Skip(1)).All(p => p.First.ClosedAt >= p.Second.ClosedAt && p.First.Id > p.Second.Id));
        await app.TapAsync(page, "Siguiente");
        // Page two holds only the oldest close, the 100 sale.
        Assert.Equal(("Página 2 de 2 (11)", 100m), (vm.PageInfo, Assert.Single(vm.Closes).TotalSales));
        await app.TapAsync(page, "Anterior");
        Assert.Equal(1, vm.CurrentPage);

        var lists = page.GetVisualTreeDescendants().OfType<CollectionView>().ToArray();
        var newest = vm.Closes[0];
        // lists[0] is the close list and lists[1] lists the movements of the selected close. Those
        // movements load asynchronously after "Ver".
        await app.TapAsync(Row(lists[0], newest), "Ver");
        await app.WaitUntilAsync(() => vm.SelectedCloseMovements.Count == 2);
        Assert.Same(newest, vm.SelectedClose);
        Assert.Equal(new[] { "Venta Mostrador", "Hielo" }, vm.SelectedCloseMovements.Select(m => m.Concept));
        Assert.Contains("Diferencia: $ -50", Texts(page));
        Assert.Equal(new[] { "Hielo", "EFECTIVO", "$ 50" }, Texts(Row(lists[1], vm.SelectedCloseMovements[1])));

        // The back arrow returns to the cash page.
        await app.TapAsync(page, "←");
        await app.WaitUntilAsync(() => app.Shell.CurrentPage is CashierPage);
    }

    [Fact]
    public async Task A_non_admin_reaching_the_cash_page_is_told_and_sent_home()
    {
        await using var app = await SignInAsync("MOZO");

        // The menu hides "Caja" from a non-admin; the page is reached as if the item were still shown.
        var cash = app.Shell!.Items.Single(i => i.Title == "Caja");
        Assert.False(cash.IsVisible);
        // Forcing the hidden item visible lets the shell route to the page as if the menu had
        // offered it, so the refusal must come from the page itself.
        cash.IsVisible = true;
        app.Answer(true);
        await app.Shell.GoToAsync("//CashierPage");

        // The page shows the restricted-access alert and navigates back to the home page.
        await app.WaitUntilAsync(() => app.Shell.CurrentPage is MainPage);
        Assert.Contains("[alert] Acceso restringido: Solo un administrador puede gestionar la caja. [/OK]", app.Dialogs);
    }
}
