/*
 * Exercises DataBaseService on a fresh SQLite database in each test's TestEnv folder: counter
 * sales, table orders synced from a cart and paid with change, cash register sessions with manual
 * movements and closes, menu filtering and paging, and the seeded catalogue with its category
 * mappings. Each test creates the environment before the database. The using declarations then
 * dispose the database before the environment. The seed supplies twelve menu items in four
 * categories and twelve tables, which many expected counts below rely on.
 */
using Microsoft.Maui.Storage;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Services;
using SQLite;

namespace RestaurantPosMAUI.Tests;

public class DataBaseServiceTests
{
    /// <summary>
    /// Every call opens a new service; the seed test relies on this to reopen the same database
    /// file.
    /// </summary>
    private static DataBaseService NewDb() => new(new ProductImageCache());

    /// <summary>
    /// A counter sale of one line, two units at half the total, with the total passed as subtotal
    /// and zero tax and rate; a 5000 sale is therefore a line of 2 × 2500.
    /// </summary>
    private static Task<(long? OrderId, string? Error)> SellAsync(DataBaseService db, string method, decimal total) =>
        db.PlaceOrderAsync(new OrderModel
        {
            PaymentMode = method,
            TotalAmountPaid = total,
            SaleType = "MOSTRADOR",
            Items = new[] { new OrderItem { ItemId = 1, Name = "Agua mineral sin gas", Price = total / 2, Quantity = 2 } }
        }, "ana", total, 0, 0);

    /// <summary>
    /// A cart line as the table screens send it, named after its item id.
    /// </summary>
    private static CartModel Line(int itemId, decimal price, int quantity) =>
        new() { itemID = itemId, Name = $"Item {itemId}", Price = price, Quantity = quantity };

    [Fact]
    public async Task Counter_order_writes_order_lines_and_sale_movement()
    {
        using var env = new TestEnv();
        await using var db = NewDb();
        var model = new OrderModel
        {
            PaymentMode = "EFECTIVO",
            TotalAmountPaid = 2640m,
            SaleType = "MOSTRADOR",
            Items = new[] { new OrderItem { ItemId = 1, Name = "Agua mineral sin gas", Price = 1200m, Quantity = 2, Notes = "fría" } }
        };

        // Subtotal 2400 is 2 × 1200, tax 240 is 10% of it, and change 360 is 3000 received minus
        // the 2640 paid.
        var (orderId, error) = await db.PlaceOrderAsync(model, "ana", 2400m, 240m, 10, 3000m, 360m);

        Assert.Null(error);
        var order = await db.GetOrderByIdAsync(orderId!.Value);
        Assert.Equal(("CLOSED", "ana", 2, 2640m, 240m, 360m), (order!.Status, order.ClosedByUser, order.TotalItemsCount, order.TotalAmountPaid, order.TaxAmount, order.CashChange));
        var line = Assert.Single(await db.GetOrderItemsAsync(orderId.Value));
        // The line amount is price times quantity, 1200 × 2 = 2400, and the line notes are stored
        // with it.
        Assert.Equal((2400m, "fría"), (line.Amount, line.Notes));
        var totals = await db.GetCashDayTotalsAsync();
        var movement = Assert.Single(totals.Movements);
        Assert.Equal(("VENTA", "Venta Mostrador", 2640m, orderId), (movement.Category, movement.Concept, movement.Amount, movement.OrderId));
        // With only this one cash sale, expected cash equals the cash total.
        Assert.Equal((1, 2640m, 2640m), (totals.SalesCount, totals.CashTotal, totals.ExpectedCash));
        Assert.Equal(orderId, Assert.Single((await db.GetOrdersPagedAsync(1, 10)).Items).Id);
    }

    [Fact]
    public async Task Table_order_survives_syncs_shows_in_table_states_and_pays_with_change()
    {
        using var env = new TestEnv();
        await using var db = NewDb();
        var tables = await db.GetRestaurantTablesAsync();
        Assert.Equal(12, tables.Length);
        var table = tables[0];
        Assert.Equal("Mesa 01", table.Name);

        var order = await db.GetOrCreateOpenOrderForTableAsync(table.Id, "mozo");
        // Asking again for the same table returns the existing open order instead of a second one.
        Assert.Equal(order.Id, (await db.GetOrCreateOpenOrderForTableAsync(table.Id, "mozo")).Id);
        // An open order without lines leaves the table free.
        Assert.False((await db.GetTableStatesAsync())[table.Id].HasOpenOrder);

        // The second sync replaces the lines of the first: 3 × 1200 + 9500 = 13100, plus 10% tax
        // 1310, total 14410, and 3 + 1 = 4 items on still two lines.
        await db.SyncOpenOrderItemsAsync(order.Id, new[] { Line(1, 1200m, 2), Line(4, 9500m, 1) }, 11900m, 10, 1190m, 13090m);
        await db.SyncOpenOrderItemsAsync(order.Id, new[] { Line(1, 1200m, 3), Line(4, 9500m, 1) }, 13100m, 10, 1310m, 14410m);
        var state = (await db.GetTableStatesAsync())[table.Id];
        Assert.Equal((true, order.Id, 4, 14410m), (state.HasOpenOrder, state.OpenOrderId, state.OpenItemCount, state.OpenOrderTotal));
        Assert.Equal(2, (await db.GetOrderItemsAsync(order.Id)).Length);
        Assert.Equal("Ocupada", RestaurantTableModel.FromEntity(table, state).StatusLabel);

        // An unknown payment method is refused with a message before any amount is checked.
        Assert.Equal("Método de pago inválido.", (await db.PayOpenTableOrderAsync(table.Id, "BITCOIN", "mozo", cashAmountReceived: 20000m)).Error);
        // 14000 received is below the 14410 total, so the payment fails.
        Assert.False((await db.PayOpenTableOrderAsync(table.Id, "EFECTIVO", "mozo", cashAmountReceived: 14000m)).Success);
        var (ok, _, paid) = await db.PayOpenTableOrderAsync(table.Id, "EFECTIVO", "mozo", cashAmountReceived: 20000m);

        Assert.True(ok);
        // Change is 20000 received minus the 14410 total, 5590.
        Assert.Equal((order.Id, 14410m, 5590m), (paid!.OrderId, paid.Total, paid.CashChange));
        // A second close of the same order records no second sale.
        Assert.True((await db.CloseOrderAsync(order.Id, "EFECTIVO", "mozo", 13100m, 1310m, 10, 14410m)).Success);
        var movement = Assert.Single((await db.GetCashDayTotalsAsync()).Movements);
        Assert.Equal(("Venta Mesa 01", 14410m), (movement.Concept, movement.Amount));
        // Lines synced after the close are ignored.
        await db.SyncOpenOrderItemsAsync(order.Id, Array.Empty<CartModel>(), 0, 10, 0, 0);
        Assert.Equal(2, (await db.GetOrderItemsAsync(order.Id)).Length);
        state = (await db.GetTableStatesAsync())[table.Id];
        // Once paid, the table has no open order and counts one closed order with its total for
        // the day.
        Assert.Equal((false, 1, 14410m), (state.HasOpenOrder, state.ClosedOrdersToday, state.ClosedTotalToday));
        Assert.Equal("Libre", RestaurantTableModel.FromEntity(table, state).StatusLabel);
        // A table with no orders today has no entry in the states dictionary.
        Assert.False((await db.GetTableStatesAsync()).ContainsKey(tables[1].Id));
    }

    [Fact]
    public async Task Cash_register_open_movements_close_gives_expected_cash_and_difference()
    {
        using var env = new TestEnv();
        await using var db = NewDb();
        // A sale made before the register opens joins the next session.
        await SellAsync(db, "EFECTIVO", 5000m);
        // Closing fails while no session is open.
        Assert.False((await db.CloseCashRegisterAsync("ana", "ADMIN", 0)).Success);
        Assert.True((await db.OpenCashRegisterSessionAsync("ana", "ADMIN")).Success);
        // A second open fails while one session is already open.
        Assert.False((await db.OpenCashRegisterSessionAsync("ana", "ADMIN")).Success);

        await db.AddManualCashMovementAsync("INGRESO", "INGRESO_MANUAL", "Cambio", 1000m, "EFECTIVO", "ana");
        await db.AddManualCashMovementAsync("EGRESO", "EGRESO_MANUAL", "Hielo", 300m, "EFECTIVO", "ana");
        await db.AddManualCashMovementAsync("EGRESO", "RETIRO", "Retiro", 700m, "EFECTIVO", "ana");
        // A zero amount is refused.
        Assert.False((await db.AddManualCashMovementAsync("EGRESO", "RETIRO", "Nada", 0m, "EFECTIVO", "ana")).Success);
        await SellAsync(db, "TARJETA", 2000m);

        var summary = await db.GetCashRegisterSummaryAsync();
        var t = summary.PendingTotals;
        Assert.Equal("OPEN", summary.OpenSession!.Status);
        // Sales are 5000 cash + 2000 card = 7000; expected cash is 5000 + 1000 − 300 − 700 = 5000;
        // the five movements are two sales and three manual ones.
        Assert.Equal((2, 7000m, 5000m, 2000m, 5000m, 5), (t.SalesCount, t.TotalSales, t.CashTotal, t.CardTotal, t.ExpectedCash, t.Movements.Length));

        Assert.True((await db.CloseCashRegisterAsync("ana", "ADMIN", 4800m)).Success);
        var close = Assert.Single((await db.GetCashRegisterClosesPagedAsync(1, 10)).Items);
        // The difference is counted minus expected, 4800 − 5000 = −200, and the manual movements
        // are split by category into income, expense and withdrawals.
        Assert.Equal((5000m, 4800m, -200m, 5, 1000m, 300m, 700m), (close.ExpectedCash, close.CountedCash, close.CashDifference, close.MovementCount, close.ManualIncome, close.ManualExpense, close.Withdrawals));
        Assert.Equal(5, (await db.GetCashMovementsByCloseIdAsync(close.Id)).Length);
        summary = await db.GetCashRegisterSummaryAsync();
        // After a close nothing is pending and no session is open.
        Assert.Equal((null, false), (summary.OpenSession, summary.HasPendingMovements));

        // Two more periods: closes are listed newest first, two per page.
        for (var i = 0; i < 2; i++)
        {
            await db.OpenCashRegisterSessionAsync("ana", "ADMIN");
            await SellAsync(db, "TRANSFERENCIA", 100m);
            // A null count is accepted; with only transfer sales the newest close shows zero
            // expected cash and zero difference.
            await db.CloseCashRegisterAsync("ana", "ADMIN", null);
        }
        var page2 = await db.GetCashRegisterClosesPagedAsync(2, 2);
        // Three closes at two per page make two pages, and page two holds only the oldest close.
        Assert.Equal((3, 2), (page2.TotalCount, page2.TotalPages));
        Assert.Equal(close.Id, Assert.Single(page2.Items).Id);
        var first = (await db.GetCashRegisterClosesPagedAsync(1, 2)).Items[0];
        Assert.Equal((100m, 0m, 0m), (first.TotalTransfer, first.ExpectedCash, first.CashDifference));
    }

    /// <summary>
    /// Columns are search, category (0 for all), page, page size, then expected total, pages and
    /// items on the page; for example 12 items at 5 per page make 3 pages, the third holding 2.
    /// </summary>
    [Theory]
    [InlineData(null, 0, 1, 5, 12, 3, 5)]
    [InlineData(null, 0, 3, 5, 12, 3, 2)]
    [InlineData(null, 1, 1, 9, 3, 1, 3)]
    [InlineData("779", 0, 1, 9, 4, 1, 4)]
    [InlineData("PAMPA", 1, 1, 9, 1, 1, 1)]
    [InlineData("sku-00012", 0, 1, 9, 1, 1, 1)]
    [InlineData("pizza", 1, 1, 9, 0, 0, 0)]
    public async Task Menu_items_are_filtered_and_paged(string? search, int categoryId, int page, int pageSize, int total, int pages, int onPage)
    {
        using var env = new TestEnv();
        await using var db = NewDb();

        var result = await db.GetMenuItemsFilteredPagedAsync(page, pageSize, search, categoryId);

        Assert.Equal((total, pages, onPage), (result.TotalCount, result.TotalPages, result.Items.Length));
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(3, true)]
    public async Task Seed_loads_the_catalogue_and_the_mapping_check_rebuilds_lost_mappings(int mappingsLost, bool rebuilt)
    {
        using var env = new TestEnv();
        // Not a using declaration, because the service is disposed explicitly before the reseed
        // below.
        var db = NewDb();
        var categories = await db.GetMenuCategoriesAsync();
        Assert.Equal(new[] { "Bebidas", "Plato principal", "Postres", "Comida rápida" }, categories.OrderBy(c => c.Id).Select(c => c.Name));
        Assert.Equal(new[] { "Agua mineral sin gas", "Cerveza rubia", "Gaseosa cola" }, (await db.GetMenuItemsByCategoryAsync(1)).Select(i => i.Name));
        Assert.Equal("Cerveza rubia", (await db.GetMenuItemByBarcodeAsync(" 7790000000035 "))!.Name);
        Assert.Null(await db.GetMenuItemByBarcodeAsync(" "));

        // A separate connection removes the mappings of the last items; 12 − mappingsLost picks
        // how many.
        var conn = new SQLiteAsyncConnection(Path.Combine(env.AppData, "restpos.db3"));
        await conn.ExecuteAsync("DELETE FROM MenuItemCategoryMapping WHERE MenuItemId > ?", 12 - mappingsLost);
        await conn.CloseAsync();
        await db.EnsureCatalogIntegrityAsync();
        // With one mapping removed the check leaves item 12 without a category; with three
        // removed, item 12 maps to category 4 again.
        Assert.Equal(rebuilt ? 4 : (int?)null, await db.GetCategoryIdForMenuItemAsync(12));
        await db.DisposeAsync();

        // A new catalogue version reseeds: ids stay those of the seed file, so its mappings hold.
        Preferences.Default.Set("CatalogVersion", 0);
        await using var reseeded = NewDb();
        Assert.Equal(12, (await reseeded.GetAllMenuItemsAsync()).Length);
        // The barcode item keeps id 3 after the reseed, as in the first load.
        Assert.Equal(3, (await reseeded.GetMenuItemByBarcodeAsync("7790000000035"))!.Id);
        Assert.Equal(new[] { 1, 2, 3, 4 }, (await reseeded.GetMenuCategoriesAsync()).Select(c => c.Id).Order());
        Assert.Equal(4, await reseeded.GetCategoryIdForMenuItemAsync(12));
    }
}
