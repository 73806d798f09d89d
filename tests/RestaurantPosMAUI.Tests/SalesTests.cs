/*
 * Drives whole sales flows through a running test app and checks what lands on screen, in the
 * database and in the print spooler. Each test starts its own app, signs in through HomeAsync and
 * then works through the view models' commands, the way a button tap would. TablesAsync, Texts and
 * MenuOpens read what a user would see on the tables page, in labels and in the flyout. Printer
 * has to run before sign-in so the configured ticket printer exists when a sale is paid. The last
 * test talks to the waiters' HTTP API on localhost.
 */
using System.Collections;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using PrintSpooler;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.Services;
using RestaurantPosMAUI.Services.LocalPos;
using RestaurantPosMAUI.ViewModels;

namespace RestaurantPosMAUI.Tests;

/// <summary>Selling through the joined app: home page, tables, checkout, orders history and the waiters' API.</summary>
public class SalesTests
{
    /// <summary>Signs in and returns the home page's view model once the catalogue has loaded.</summary>
    private static async Task<HomeViewModel> HomeAsync(TestApp app)
    {
        // Sign-in lands on the shell; its current page has to be MainPage, or the cast of its
        // binding context to HomeViewModel below fails.
        var shell = await app.SignInAsync();
        var home = (HomeViewModel)Assert.IsType<MainPage>(shell.CurrentPage).BindingContext;
        // The catalogue loads asynchronously after sign-in, so callers would otherwise see an
        // empty MenuItems array.
        await app.WaitUntilAsync(() => home.MenuItems.Length > 0);
        return home;
    }

    /// <summary>
    /// Single throws if the name is missing from the current page of items or appears twice, so
    /// callers must have the item on the visible page.
    /// </summary>
    private static Data.MenuItem Item(HomeViewModel home, string name) => home.MenuItems.Single(i => i.Name == name);

    /// <summary>A ticket printer "Caja" in the spooler, set as the default ticket printer.</summary>
    private static Spooler Printer(TestApp app)
    {
        // The spooler keeps its queue under the app's data folder, so jobs the app prints can be
        // read back with GetJobs.
        var spooler = new Spooler(app.AppData);
        spooler.Install("Caja");
        // Code is the name the app reports in its print messages ("Ticket enviado a
        // PRINTER-001."), while SystemPrinterName ties it to the installed spooler queue.
        app.Get<IConfiguredPrinterStore>().Save([new() { Code = "PRINTER-001", SystemPrinterName = "Caja", IsActive = true, IsDefault = true }]);
        return spooler;
    }

    private static async Task<TablesViewModel> TablesAsync(TestApp app, Func<TablesViewModel, bool>? until = null)
    {
        // Navigation goes by the absolute shell route, so the tables page replaces whatever page
        // was current.
        var tables = (TablesViewModel)(await app.GoToAsync<TablesPage>("//TablesPage")).BindingContext;
        // Waits for all 12 tables and a finished load; the optional predicate lets a caller also
        // wait for a state such as a table turning occupied after its order is saved.
        await app.WaitUntilAsync(() => tables.Tables.Count == 12 && !tables.IsLoading && (until?.Invoke(tables) ?? true));
        return tables;
    }

    /// <summary>The label texts a user sees: the page's own and those of each list's item views, built as a platform would.</summary>
    private static List<string> Texts(Page page)
    {
        // Starts from the page's own visual tree, which holds the static labels but not the rows
        // of any list.
        var elements = page.GetVisualTreeDescendants().ToList();
        // A CollectionView's rows are not built here, so each item of ItemsSource is pushed
        // through the list's ItemTemplate by hand; a null ItemsSource gives no rows.
        foreach (var list in elements.OfType<CollectionView>().Where(l => l.ItemTemplate != null).ToList())
            foreach (var item in (list.ItemsSource as IEnumerable)?.Cast<object>() ?? [])
            {
                // CreateContent builds a fresh view per item, and binding it to the item fills its
                // labels the way a realised row would be filled.
                var view = (View)list.ItemTemplate.CreateContent();
                view.BindingContext = item;
                elements.AddRange(view.GetVisualTreeDescendants());
            }
        // Empty and null label texts are dropped so that asserts only match visible words.
        return elements.OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t)).ToList();
    }

    /// <summary>Taps the page's ☰ button and says whether the flyout opened.</summary>
    private static bool MenuOpens(TestApp app)
    {
        // Takes the first button whose text is the menu glyph; First throws if the page has none.
        var menu = app.Shell!.CurrentPage.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "☰");
        ((IButtonController)menu).SendClicked();
        // The flyout state is read straight after the click and then closed again, so the next
        // step of a test starts with the flyout hidden.
        var opened = app.Shell.FlyoutIsPresented;
        app.Shell.FlyoutIsPresented = false;
        return opened;
    }

    [Fact]
    public async Task Home_browses_categories_searches_by_name_and_barcode_and_pages()
    {
        // Each test disposes its app at the end through await using.
        await using var app = await TestApp.StartAsync();
        var db = app.Get<DataBaseService>();
        // Ten extra products join the seeded catalogue; a null result from SaveMenuItemAsync is
        // asserted as success.
        for (var i = 1; i <= 10; i++)
            Assert.Null(await db.SaveMenuItemAsync(new Data.MenuItem { Name = $"Café {i}", Price = 1000 + i }, 1));
        var home = await HomeAsync(app);

        Assert.Equal(["Todos", "Bebidas", "Plato principal", "Postres", "Comida rápida"], home.Categories.Select(c => c.Name));
        // 22 products at 16 per page give two pages: 16 on the first, 22 − 16 = 6 on the second.
        Assert.Equal(("Página 1 de 2 (22)", 16), (home.PageInfo, home.MenuItems.Length));
        Assert.Contains("$ 1.200", Texts(app.Shell!.CurrentPage));
        Assert.True(MenuOpens(app));
        // On the last page NextPageCommand can no longer execute.
        home.NextPageCommand.Execute(null);
        Assert.Equal(("Página 2 de 2 (22)", 6, false), (home.PageInfo, home.MenuItems.Length, home.NextPageCommand.CanExecute(null)));

        // Category 3 narrows the list to three desserts; Order() makes the check independent of
        // display order.
        await home.SelectCategoryCommand.ExecuteAsync(3);
        Assert.Equal(["Flan con dulce de leche", "Helado dos bochas", "Tiramisú"], home.MenuItems.Select(i => i.Name).Order());
        Assert.True(home.Categories.Single(c => c.Id == 3).IsSelected);
        home.SearchText = "helado";
        Assert.Equal("Helado dos bochas", Assert.Single(home.MenuItems).Name);

        // Selecting id 0 goes back to every category, so the barcode search below runs over the
        // whole catalogue.
        await home.SelectCategoryCommand.ExecuteAsync(0);
        home.SearchText = "7790000000028";
        Assert.Equal("Gaseosa cola", Assert.Single(home.MenuItems).Name);
        // A search with no match reports "Sin productos" instead of a page count.
        home.SearchText = "no existe";
        Assert.Equal(("Sin productos", 0), (home.PageInfo, home.MenuItems.Length));
        // Clearing the search brings back the first page of the full catalogue.
        home.ClearSearchCommand.Execute(null);
        Assert.Equal("Página 1 de 2 (22)", home.PageInfo);
    }

    [Fact]
    public async Task Scanning_a_known_barcode_adds_the_product_and_an_unknown_one_says_not_found()
    {
        await using var app = await TestApp.StartAsync();
        var home = await HomeAsync(app);
        var focusRequests = 0;
        home.FocusBarcodeRequested += () => focusRequests++;

        // The surrounding spaces are trimmed before lookup, so this scan and the next hit the same
        // product and the line reaches quantity 2.
        home.BarcodeText = " 7790000000042 ";
        await home.AddByBarcodeCommand.ExecuteAsync(null);
        home.BarcodeText = "7790000000042";
        await home.AddByBarcodeCommand.ExecuteAsync(null);
        // After a hit the field is emptied and the status names the product added.
        Assert.Equal(("+ Helado dos bochas", ""), (home.BarcodeStatus, home.BarcodeText));
        var line = Assert.Single(home.CartItems);
        // Two units give a subtotal of 6400, which means 3200 per unit.
        Assert.Equal(("Helado dos bochas", 2, 6400m), (line.Name, line.Quantity, home.Subtotal));

        // A miss keeps the typed text in the field and leaves the cart as it was.
        home.BarcodeText = "123";
        await home.AddByBarcodeCommand.ExecuteAsync(null);
        Assert.Equal(("No encontrado: 123", "123", 1), (home.BarcodeStatus, home.BarcodeText, home.CartItems.Count));
        home.FocusBarcodeScannerCommand.Execute(null);
        // The count of 4 shows that each of the three scans, hit or miss, plus the explicit F2
        // command raised FocusBarcodeRequested once.
        Assert.Equal(("Listo para escanear (F2)", 4), (home.BarcodeStatus, focusRequests));
    }

    [Fact]
    public async Task Counter_sale_by_cash_and_by_card_stores_order_lines_and_movement_and_clears_the_cart()
    {
        await using var app = await TestApp.StartAsync();
        var home = await HomeAsync(app);
        var db = app.Get<DataBaseService>();

        // Paying with an empty cart only shows a toast and stores nothing.
        await home.PlaceOrderCashCommand.ExecuteAsync(null);
        Assert.Contains("Agregá al menos un producto al carrito.", app.Toasts);
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Agua mineral sin gas"));
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Agua mineral sin gas"));
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Milanesa con papas fritas"));
        var water = home.CartItems[0];
        Assert.Equal((1, "+ Milanesa con papas fritas"), (water.Quantity, app.Toasts[^1]));
        // Raising the water line to 2 and repricing it to 1300: 2 × 1300 = 2600, plus 9500 for the
        // milanesa, gives a subtotal of 12100; at the starting 10% rate the tax is 1210 and the
        // total 13310.
        home.IncreaseQuantityCommand.Execute(water);
        water.PriceText = "1300";
        water.Notes = "fría";
        Assert.Equal((12100m, 1210m, 13310m), (home.Subtotal, home.TaxAmount, home.Total));
        Assert.Contains("$ 2.600", Texts(app.Shell!.CurrentPage));
        // Queued answers for the tax prompt: 150 is above the limit of 100 and is rejected with
        // the rate left at 10, then 21 is accepted.
        app.Answer("150", "21");
        await home.EditTaxPercentageCommand.ExecuteAsync(null);
        Assert.Equal(("El impuesto no puede ser mayor a 100.", 10), (app.Toasts[^1], home.TaxPercentage));
        // At 21% the total is 12100 × 1.21 = 14641.
        await home.EditTaxPercentageCommand.ExecuteAsync(null);
        Assert.Equal(14641m, home.Total);

        // Paying clears the cart and resets the total to zero.
        await home.PlaceOrderCashCommand.ExecuteAsync(null);
        Assert.Equal(("Pedido realizado correctamente", 0, 0m), (app.Toasts[^1], home.CartItems.Count, home.Total));
        var cash = Assert.Single((await db.GetOrdersPagedAsync(1, 10)).Items);
        // The stored order carries three units (2 water + 1 milanesa), the edited price and the
        // note on its line.
        Assert.Equal(("CLOSED", "EFECTIVO", "MOSTRADOR", 14641m, 3), (cash.Status, cash.PaymentMode, cash.SaleType, cash.TotalAmountPaid, cash.TotalItemsCount));
        Assert.Equal([("Agua mineral sin gas", 2, 1300m, "fría"), ("Milanesa con papas fritas", 1, 9500m, null)],
            (await db.GetOrderItemsAsync(cash.Id)).Select(l => (l.Name, l.Quantity, l.Price, l.Notes)));

        await home.AddToCartCommand.ExecuteAsync(Item(home, "Tiramisú"));
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Empanada de carne"));
        // Decreasing a line with quantity 1 removes it, so the steak added next takes index 1 and
        // is the line removed after it.
        home.DecreaseQuantityCommand.Execute(home.CartItems[1]);
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Bife de chorizo"));
        home.RemoveItemFromCartCommand.Execute(home.CartItems[1]);
        Assert.Equal("Tiramisú", Assert.Single(home.CartItems).Name);
        await home.PlaceOrderCardCommand.ExecuteAsync(null);
        Assert.Empty(home.CartItems);
        var totals = await db.GetCashDayTotalsAsync();
        // The day totals count both sales and split them by payment method.
        Assert.Equal((2, 14641m, 5082m), (totals.SalesCount, totals.CashTotal, totals.CardTotal));
        Assert.Equal(["EFECTIVO", "TARJETA"], totals.Movements.Select(m => m.PaymentMethod).Order());

        await home.AddToCartCommand.ExecuteAsync(Item(home, "Tiramisú"));
        // The first confirmation is answered no, which keeps the cart; the second is answered yes,
        // which empties it.
        app.Answer(false, true);
        await home.ClearCartCommand.ExecuteAsync(null);
        Assert.Single(home.CartItems);
        await home.ClearCartCommand.ExecuteAsync(null);
        Assert.Empty(home.CartItems);
    }

    [Fact]
    public async Task Table_order_taken_on_home_keeps_its_lines_when_leaving_and_coming_back()
    {
        await using var app = await TestApp.StartAsync();
        var home = await HomeAsync(app);
        var db = app.Get<DataBaseService>();
        var tables = await TablesAsync(app);
        // The status counts free and occupied tables out of all 12.
        Assert.Equal("12 libres · 0 ocupadas", tables.StatusMessage);

        // Opening a table switches to the home page in table mode: the title names the table,
        // quick checkout is hidden and the switch back to the counter is offered.
        await tables.OpenTableCommand.ExecuteAsync(tables.Tables[2]);
        Assert.IsType<MainPage>(app.Shell!.CurrentPage);
        Assert.Equal(("Mesa 03", false, true), (home.SaleContextTitle, home.IsQuickCheckoutVisible, home.ShowSwitchToCounter));
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Agua mineral sin gas"));
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Bife de chorizo"));
        home.IncreaseQuantityCommand.Execute(home.CartItems[0]);

        // Leaving the table stores its cart as an open order, which is why the tables page is
        // awaited until table 3 shows as occupied.
        await home.GoSelectTableCommand.ExecuteAsync(null);
        tables = await TablesAsync(app, t => t.Tables[2].IsOccupied);
        Assert.Equal(("11 libres · 1 ocupadas", "3 producto(s) · $18.040"), (tables.StatusMessage, tables.Tables[2].SummaryLabel));
        Assert.Contains("Ocupada", Texts(app.Shell.CurrentPage));
        Assert.True(MenuOpens(app));
        var orderId = tables.Tables[2].OpenOrderId!.Value;

        // Back to the table, to another one and back again: the lines stay, on screen and stored.
        await tables.ViewOrderCommand.ExecuteAsync(tables.Tables[2]);
        // Another table starts with an empty cart; the lines of table 3 are not carried over.
        await tables.OpenTableCommand.ExecuteAsync(tables.Tables[5]);
        Assert.Empty(home.CartItems);
        await tables.ViewOrderCommand.ExecuteAsync(tables.Tables[2]);
        // A fixed pause lets the reopened order's lines load before the cart is checked.
        await Task.Delay(300);
        Assert.Equal([("Agua mineral sin gas", 2), ("Bife de chorizo", 1)], home.CartItems.Select(c => (c.Name, c.Quantity)));
        Assert.Equal([("Agua mineral sin gas", 2), ("Bife de chorizo", 1)], (await db.GetOrderItemsAsync(orderId)).Select(l => (l.Name, l.Quantity)));

        // The counter starts with its own empty cart; the table keeps its order.
        await home.SwitchToCounterCommand.ExecuteAsync(null);
        // The counter shows its own empty cart and brings back quick checkout.
        Assert.Equal(("Mostrador", 0, true), (home.SaleContextTitle, home.CartItems.Count, home.IsQuickCheckoutVisible));
        // A pause before reading the store, so a late write of the table's order would show up in
        // the count.
        await Task.Delay(300);
        Assert.Equal(2, (await db.GetOrderItemsAsync(orderId)).Length);
    }

    [Fact]
    public async Task Table_paid_from_the_tables_page_with_cash_shows_change_closes_frees_and_prints()
    {
        await using var app = await TestApp.StartAsync();
        // The printer is set up before sign-in so that the ticket printed after payment reaches
        // the spooler.
        var spooler = Printer(app);
        var home = await HomeAsync(app);
        var db = app.Get<DataBaseService>();
        var tables = await TablesAsync(app);
        await tables.OpenTableCommand.ExecuteAsync(tables.Tables[0]);
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Pizza muzzarella"));
        await home.GoSelectTableCommand.ExecuteAsync(null);
        tables = await TablesAsync(app, t => t.Tables[0].IsOccupied);
        var orderId = tables.Tables[0].OpenOrderId!.Value;

        // Checkout opens with the order's total and no change until cash is entered.
        await tables.StartCheckoutCommand.ExecuteAsync(tables.Tables[0]);
        Assert.Equal((true, 11550m, 0m), (tables.IsCheckoutOpen, tables.CheckoutTotal, tables.CashChangeAmount));
        tables.CashReceivedText = "10000";
        await tables.ConfirmPaymentCommand.ExecuteAsync(null);
        // 10000 is short of 11550, so payment is refused with an error and the order stays open.
        Assert.Equal(("El efectivo recibido debe ser mayor o igual al total.", "OPEN"), (tables.CheckoutError, (await db.GetOrderByIdAsync(orderId))!.Status));
        // 20000 − 11550 = 8450, which the bound labels show as change straight away.
        tables.CashReceivedText = "20000";
        var page = app.Shell!.CurrentPage;
        Assert.Contains("Vuelto: $ 8.450", Texts(page));
        Assert.Contains("Total: $ 11.550", Texts(page));
        Assert.Contains("Pizza muzzarella", Texts(page));

        await tables.ConfirmPaymentCommand.ExecuteAsync(null);
        var order = (await db.GetOrderByIdAsync(orderId))!;
        Assert.Equal(("CLOSED", "EFECTIVO", 20000m, 8450m), (order.Status, order.PaymentMode, order.CashAmountReceived, order.CashChange));
        Assert.Equal((false, false, "12 libres · 0 ocupadas"), (tables.IsCheckoutOpen, tables.Tables[0].IsOccupied, tables.StatusMessage));
        // After payment the ticket preview opens and the ticket goes to the default printer.
        Assert.Equal((true, "Ticket enviado a PRINTER-001."), (tables.IsTicketPreviewOpen, tables.PrintStatusMessage));
        Assert.Contains("Pizza muzzarella", tables.TicketPreviewText);
        Assert.Contains("Pizza muzzarella", File.ReadAllText(Assert.Single(spooler.GetJobs("Caja"))));
        // The home page no longer edits the paid table.
        Assert.Equal(("Mostrador", 0), (home.SaleContextTitle, home.CartItems.Count));
    }

    [Fact]
    public async Task Checkout_page_pays_a_counter_sale_with_change_and_a_table_by_card_and_prints()
    {
        await using var app = await TestApp.StartAsync();
        var spooler = Printer(app);
        var home = await HomeAsync(app);
        var db = app.Get<DataBaseService>();

        await home.AddToCartCommand.ExecuteAsync(Item(home, "Hamburguesa completa"));
        // With no table selected, checkout runs as a counter sale.
        await home.GoToCheckoutCommand.ExecuteAsync(null);
        var page = Assert.IsType<CheckoutPage>(app.Shell!.CurrentPage);
        var checkout = (CheckoutViewModel)page.BindingContext;
        Assert.Equal(("Cobrar venta", "Venta mostrador", 9020m, 0m), (checkout.HeaderTitle, checkout.TableInfo, checkout.Total, checkout.CashChangeAmount));
        Assert.Contains("Hamburguesa completa", Texts(page));
        // Change is 10000 − 9020 = 980.
        checkout.CashReceivedText = "10000";
        Assert.Contains("Vuelto: $ 980", Texts(page));
        await checkout.ConfirmCommand.ExecuteAsync(null);
        var sale = Assert.Single((await db.GetOrdersPagedAsync(1, 10)).Items);
        Assert.Equal(("EFECTIVO", 10000m, 980m, 0), (sale.PaymentMode, sale.CashAmountReceived, sale.CashChange, home.CartItems.Count));
        Assert.Equal((true, "Ticket enviado a PRINTER-001."), (checkout.IsTicketPreviewOpen, checkout.PrintStatusMessage));
        await checkout.CloseTicketPreviewCommand.ExecuteAsync(null);
        Assert.IsType<MainPage>(app.Shell.CurrentPage);

        var tables = await TablesAsync(app);
        await tables.OpenTableCommand.ExecuteAsync(tables.Tables[1]);
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Flan con dulce de leche"));
        await home.GoToCheckoutCommand.ExecuteAsync(null);
        checkout = (CheckoutViewModel)Assert.IsType<CheckoutPage>(app.Shell.CurrentPage).BindingContext;
        // The open order of table 2 was created by adding to its cart, which is why its id can be
        // read before payment.
        var orderId = (await db.GetOpenOrderByTableIdAsync(tables.Tables[1].Id))!.Id;
        Assert.Equal(("Cobrar mesa", "Mesa: Mesa 02", $"Pedido #{orderId}", 3850m), (checkout.HeaderTitle, checkout.TableInfo, checkout.OrderInfo, checkout.Total));
        // Card payment stores no cash change, as the null CashChange below shows.
        checkout.SelectCardPaymentCommand.Execute(null);
        await checkout.ConfirmCommand.ExecuteAsync(null);
        var order = (await db.GetOrderByIdAsync(orderId))!;
        Assert.Equal(("CLOSED", "TARJETA", 3850m, null), (order.Status, order.PaymentMode, order.TotalAmountPaid, order.CashChange));
        // Two tickets in the spooler: one for the counter sale and one for the table.
        Assert.Equal(("Mostrador", 2), (home.SaleContextTitle, spooler.GetJobs("Caja").Count));
        Assert.Null(await db.GetOpenOrderByTableIdAsync(tables.Tables[1].Id));

        // A total whose cents are below one half: the prefilled cash still covers it.
        await checkout.CloseTicketPreviewCommand.ExecuteAsync(null);
        await home.AddToCartCommand.ExecuteAsync(Item(home, "Agua mineral sin gas"));
        // 1001 plus 10% tax is 1101.10; rounding to the nearest peso would prefill 1101 and fall
        // short, while the stored 1102 covers it, so confirming without typing cash succeeds.
        home.CartItems[0].PriceText = "1001";
        await home.GoToCheckoutCommand.ExecuteAsync(null);
        checkout = (CheckoutViewModel)Assert.IsType<CheckoutPage>(app.Shell.CurrentPage).BindingContext;
        await checkout.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal((false, 1102m), (checkout.HasError, (await db.GetOrdersPagedAsync(1, 10)).Items[0].CashAmountReceived));
    }

    [Fact]
    public async Task Orders_history_pages_closed_orders_newest_first_shows_lines_and_an_admin_reprints()
    {
        await using var app = await TestApp.StartAsync();
        var spooler = Printer(app);
        await HomeAsync(app);
        var db = app.Get<DataBaseService>();
        // Sales go straight to the database, bypassing the screens; the last three arguments are
        // passed as the price and two zeros.
        Task Sell(decimal price) => db.PlaceOrderAsync(new OrderModel
        {
            PaymentMode = "EFECTIVO", SaleType = "MOSTRADOR", TotalAmountPaid = price,
            Items = [new OrderItem { ItemId = 12, Name = "Empanada de carne", Price = price, Quantity = 1 }],
        }, "ana", price, 0, 0);
        // Eleven sales priced 1000 to 11000, so with ten per page the newest (11000) leads page 1
        // and the oldest (1000) is alone on page 2.
        for (var i = 1; i <= 11; i++)
            await Sell(1000m * i);

        var page = await app.GoToAsync<OrdersPage>("//OrdersPage");
        var orders = (OrderViewModel)page.BindingContext;
        await app.WaitUntilAsync(() => orders.Orders.Count == 10);
        Assert.Equal(("Página 1 de 2 (11)", 11000m, true), (orders.PageInfo, orders.Orders[0].TotalAmountPaid, orders.IsAdmin));
        Assert.Contains("$ 11.000", Texts(page));
        Assert.True(MenuOpens(app));
        // Page 2 holds 11 − 10 = 1 order.
        await orders.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(1000m, Assert.Single(orders.Orders).TotalAmountPaid);

        Assert.Contains("Seleccioná un pedido", Texts(page));
        // Selecting an order loads its lines, shown with an "x" quantity label.
        await orders.SelectOrderCommand.ExecuteAsync(orders.Orders[0]);
        Assert.Equal("Empanada de carne", Assert.Single(orders.SelectedOrderItems).Name);
        Assert.Contains("x1", Texts(page));
        // Reprint is open to the signed-in admin, as IsAdmin shows, and reports "reenviado"
        // instead of "enviado".
        await orders.ReprintTicketCommand.ExecuteAsync(null);
        Assert.Equal((true, "Ticket reenviado a PRINTER-001."), (orders.IsTicketPreviewOpen, orders.PrintStatusMessage));
        Assert.Contains("Empanada de carne", File.ReadAllText(Assert.Single(spooler.GetJobs("Caja"))));

        // A sale made elsewhere shows on the next visit.
        await app.GoToAsync<MainPage>("//MainPage");
        // The sale is written while the history page is not shown.
        await Sell(50000m);
        await app.GoToAsync<OrdersPage>("//OrdersPage");
        // Coming back reloads the list, so the new 50000 sale is first and the page is still
        // capped at 10.
        await app.WaitUntilAsync(() => orders.Orders.Count == 10 && orders.Orders[0].TotalAmountPaid == 50000m);
    }

    [Fact]
    public async Task Waiters_api_on_localhost_takes_a_table_order_sends_it_and_pays_it()
    {
        await using var app = await TestApp.StartAsync();
        // With its port taken the API can't start and says so; the next sign-in starts it.
        var taken = new TcpListener(IPAddress.Any, app.LocalPosPort);
        taken.Start();
        await HomeAsync(app);
        var api = app.Get<ILocalPosHostService>();
        // The host reports it is not running once the failed start is over.
        await app.WaitUntilAsync(() => !api.IsRunning);
        taken.Stop();
        // Signing out and in again makes a new start attempt, which now finds the port free.
        await app.App.LogoutAsync();
        await HomeAsync(app);
        Assert.True(api.IsRunning);
        // The base address uses the loopback address and the app's configured API port.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{app.LocalPosPort}") };
        async Task<(HttpStatusCode, JsonElement)> Send(HttpMethod method, string path, object? body = null)
        {
            // A JSON body is only attached when one is given; every response body is parsed as
            // JSON, including error answers.
            var response = await http.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        // The health check goes through the app's own helper, not the local client.
        Assert.True((await app.LocalPosGetAsync("/api/health")).IsSuccessStatusCode);
        var (_, tables) = await Send(HttpMethod.Get, "/api/tables");
        Assert.Equal(12, tables.GetProperty("tables").GetArrayLength());
        var (_, categories) = await Send(HttpMethod.Get, "/api/menu/categories");
        Assert.Equal("Bebidas", categories.GetProperty("categories")[0].GetProperty("name").GetString());
        var (_, items) = await Send(HttpMethod.Get, "/api/menu/items");
        var water = items.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("name").GetString() == "Agua mineral sin gas");
        Assert.Equal((1, 1200m, 1), (water.GetProperty("id").GetInt32(), water.GetProperty("price").GetDecimal(), water.GetProperty("categoryId").GetInt32()));

        // Table 4 in the path is the fourth table, read below at index 3 of the tables list.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/tables/4/items", new { itemId = 1, quantity = 2 })).Item1);
        // Posting the same product again with no quantity adds one to its existing line and sets
        // the note, so the first line reads quantity 3 with "fría".
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/tables/4/items", new { itemId = 1, notes = "fría" })).Item1);
        // A different product gets its own line; item count is 3 + 1 = 4.
        var (_, added) = await Send(HttpMethod.Post, "/api/tables/4/items", new { itemId = 5, quantity = 1, username = "juan" });
        Assert.Equal(4, added.GetProperty("itemCount").GetInt32());
        var (_, order) = await Send(HttpMethod.Get, "/api/tables/4/order");
        var lines = order.GetProperty("order").GetProperty("items");
        Assert.Equal((3, "fría"), (lines[0].GetProperty("quantity").GetInt32(), lines[0].GetProperty("notes").GetString()));
        var steak = lines[1].GetProperty("lineId").GetInt64();
        // Setting the steak line to 2 brings the count to 3 + 2 = 5.
        Assert.Equal(5, (await Send(HttpMethod.Patch, $"/api/tables/4/items/{steak}", new { quantity = 2 })).Item2.GetProperty("itemCount").GetInt32());
        lines = (await Send(HttpMethod.Get, "/api/tables/4/order")).Item2.GetProperty("order").GetProperty("items");
        // Deleting the second line by its lineId leaves the 3 waters.
        Assert.Equal(3, (await Send(HttpMethod.Delete, $"/api/tables/4/items/{lines[1].GetProperty("lineId").GetInt64()}")).Item2.GetProperty("itemCount").GetInt32());
        Assert.Equal("Pedido enviado a cocina/caja.", (await Send(HttpMethod.Post, "/api/tables/4/send-order", new { username = "juan" })).Item2.GetProperty("message").GetString());
        Assert.True((await Send(HttpMethod.Get, "/api/tables")).Item2.GetProperty("tables")[3].GetProperty("hasOpenOrder").GetBoolean());

        // A payment without a method is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/tables/4/pay", new { cashAmountReceived = 3000 })).Item1);
        // The method is matched regardless of case; 3 × 1200 = 3600 and 5000 − 3600 = 1400 change.
        var (paid, payment) = await Send(HttpMethod.Post, "/api/tables/4/pay", new { paymentMethod = "efectivo", cashAmountReceived = 5000, username = "juan" });
        Assert.Equal((HttpStatusCode.OK, 3600m, 1400m), (paid, payment.GetProperty("payment").GetProperty("total").GetDecimal(), payment.GetProperty("payment").GetProperty("cashChange").GetDecimal()));
        Assert.Equal(JsonValueKind.Null, (await Send(HttpMethod.Get, "/api/tables/4/order")).Item2.GetProperty("order").ValueKind);
        // The paid order is closed under the name given in the request.
        var closed = (await app.Get<DataBaseService>().GetOrderByIdAsync(payment.GetProperty("payment").GetProperty("orderId").GetInt64()))!;
        Assert.Equal(("CLOSED", "juan"), (closed.Status, closed.ClosedByUser));

        // Bad input answers as the code says.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/api/tables/99/order")).Item1);
        // Item id 0 is refused as bad input, while an unknown id is not found.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/tables/4/items", new { itemId = 0 })).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Post, "/api/tables/4/items", new { itemId = 999 })).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Post, "/api/tables/99/items", new { itemId = 1 })).Item1);
        // A negative quantity is bad input; a line id not on the table's order is not found.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Patch, "/api/tables/4/items/1", new { quantity = -1 })).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Patch, "/api/tables/4/items/1", new { quantity = 1 })).Item1);
        // Table 5 has no order to send, and an unknown payment method is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/tables/5/send-order", new { })).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/tables/4/pay", new { paymentMethod = "BITCOIN" })).Item1);
    }
}
