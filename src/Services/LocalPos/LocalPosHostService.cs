/*
 * Runs an embedded HTTP server inside the app so other devices on the local network can read
 * tables, the menu and open orders, and can change a table's order through a JSON API. StartAsync
 * builds and launches a minimal-API host on the configured port, and StopAsync takes it down. The
 * two share _app, _runTask, IsRunning and ListeningUrl, which are cleared under _gate. Each
 * order-editing endpoint reads the open order's lines, rebuilds them as CartModel entries, edits
 * that list, recomputes subtotal, tax and total, and writes the whole list back with
 * SyncOpenOrderItemsAsync.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Models;

namespace RestaurantPosMAUI.Services.LocalPos;

public sealed class LocalPosHostService : ILocalPosHostService
{
    private readonly DataBaseService _dataBaseService;
    private readonly IAppConfigurationService _config;

    /// <summary>
    /// Guards the running state. StartAsync holds it only for the already-running check, while
    /// StopAsync and the fault continuation hold it while they clear the fields.
    /// </summary>
    private readonly object _gate = new();
    private WebApplication? _app;
    /// <summary>
    /// The task returned by RunAsync. It finishes when the host stops, and its identity tells the
    /// fault continuation whether it still belongs to the current run.
    /// </summary>
    private Task? _runTask;

    public bool IsRunning { get; private set; }
    public string? ListeningUrl { get; private set; }

    public LocalPosHostService(DataBaseService dataBaseService, IAppConfigurationService config)
    {
        _dataBaseService = dataBaseService;
        _config = config;
    }

    /// <summary>
    /// Returns as soon as the host is launched, not once it is listening. A repeat call while
    /// IsRunning is true does nothing.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (IsRunning)
            {
                return Task.CompletedTask;
            }
        }

        // Only the port is taken from the configured base URL; its host and path are ignored.
        var port = ParsePort(_config.LocalPosApiBaseUrl);
        var listenUrl = $"http://0.0.0.0:{port}";

        // Empty Args keeps command-line settings out of the host, and the content root is the
        // app's base directory rather than the working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory
        });

        // Hosting and request logs below Warning are dropped, and no logging providers are added
        // by the server.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(listenUrl);

        // The default policy lets a page from any origin call every endpoint with any method and
        // header; UseCors below applies it.
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                policy
                    .AllowAnyOrigin()
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
        });

        var app = builder.Build();
        // Any unhandled exception in an endpoint becomes a 500 with the same success=false JSON
        // shape the endpoints use for their own errors.
        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await context.Response.WriteAsJsonAsync(new
                {
                    success = false,
                    message = "Error interno del servidor local."
                });
            });
        });
        app.UseCors();
        MapEndpoints(app);

        // State is published before RunAsync so that a StopAsync arriving during startup finds the
        // app to stop.
        _app = app;
        IsRunning = true;
        // ListeningUrl is a LAN address guessed for display from the first IPv4 address DNS
        // returns. It is not read back from the bound listener.
        ListeningUrl = BuildSuggestedLanUrl(port);
        // The caller's token goes to RunAsync, so cancelling it also shuts the host down.
        _runTask = app.RunAsync(cancellationToken);
        // A run that can't start (the port is taken) ends at once, having disposed the server: the
        // service then reports stopped, so a later start tries again.
        _runTask.ContinueWith(run =>
        {
            lock (_gate)
            {
                // A fault from an older run that lands after a newer start must not clear the
                // newer run's fields.
                if (_runTask != run)
                    return;
                _app = null;
                _runTask = null;
                IsRunning = false;
                ListeningUrl = null;
            }
        }, TaskContinuationOptions.OnlyOnFaulted);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the shared fields under the lock first, so a second concurrent call sees IsRunning
    /// false and returns. The rest of the method then works only on the local copies.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        WebApplication? app;
        Task? runTask;

        lock (_gate)
        {
            if (!IsRunning)
            {
                return;
            }

            app = _app;
            runTask = _runTask;
            _app = null;
            _runTask = null;
            IsRunning = false;
            ListeningUrl = null;
        }

        if (app is not null)
        {
            try
            {
                // A stop that comes while the server is still starting waits for the start, so
                // the server is never torn down half-started.
                await Task.WhenAny(runTask ?? Task.CompletedTask, Task.Delay(Timeout.Infinite, app.Lifetime.ApplicationStarted));
                // Task.WhenAny does not throw on a faulted or cancelled task, so anything caught
                // below comes from StopAsync itself.
                await app.StopAsync(cancellationToken);
            }
            catch (Exception)
            {
                // Shutdown can throw when the listener closes mid-flight; we already cleared state.
            }
        }

        if (runTask is not null)
        {
            try
            {
                // Waits at most five seconds for RunAsync to finish. A timeout or cancellation
                // throws, the exception is ignored, and disposal still goes ahead.
                await runTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch
            {
                // Ignore shutdown timeout.
            }
        }

        // RunAsync disposes the server when it ends; this one runs after it, never beside it.
        if (app is not null)
            await app.DisposeAsync();
    }

    /// <summary>
    /// Registers every route. The handlers capture this instance and call _dataBaseService
    /// directly, with no per-request scope.
    /// </summary>
    private void MapEndpoints(WebApplication app)
    {
        // Health check that touches no data; the time it reports is UTC.
        app.MapGet("/api/health", () => Results.Json(new
        {
            ok = true,
            app = "StoreBar Local POS",
            time = DateTime.UtcNow
        }));

        // Returns one row per table. A table with no entry in the state map reports no open order,
        // zero items and a zero total.
        app.MapGet("/api/tables", async () =>
        {
            var tables = await _dataBaseService.GetRestaurantTablesAsync();
            var states = await _dataBaseService.GetTableStatesAsync();
            var rows = tables.Select(t =>
            {
                // A missing key leaves state null, and the ?? defaults below turn that into an
                // idle table.
                states.TryGetValue(t.Id, out var state);
                return new
                {
                    id = t.Id,
                    number = t.Number,
                    name = t.Name,
                    hasOpenOrder = state?.HasOpenOrder ?? false,
                    openOrderId = state?.OpenOrderId,
                    openItemCount = state?.OpenItemCount ?? 0,
                    openOrderTotal = state?.OpenOrderTotal ?? 0m
                };
            });

            return Results.Json(new { success = true, tables = rows });
        });

        // The :int constraint means a non-numeric id never reaches the handler, because routing
        // finds no match.
        app.MapGet("/api/tables/{tableId:int}/order", async (int tableId) =>
        {
            var table = await _dataBaseService.GetRestaurantTableByIdAsync(tableId);
            if (table is null)
            {
                return Results.Json(new { success = false, message = "Mesa no encontrada." }, statusCode: StatusCodes.Status404NotFound);
            }

            var order = await _dataBaseService.GetOpenOrderByTableIdAsync(tableId);
            if (order is null)
            {
                // A known table with no open order counts as success with a null order, not as an
                // error.
                return Results.Json(new { success = true, order = (object?)null });
            }

            var items = await _dataBaseService.GetOrderItemsAsync(order.Id);
            return Results.Json(new
            {
                success = true,
                order = new
                {
                    id = order.Id,
                    tableId = tableId,
                    status = order.Status,
                    subtotal = order.Subtotal,
                    taxPercentage = order.TaxPercentage,
                    taxAmount = order.TaxAmount,
                    total = order.TotalAmountPaid,
                    items = items.Select(i => new
                    {
                        lineId = i.Id,
                        itemId = i.ItemId,
                        name = i.Name,
                        price = i.Price,
                        quantity = i.Quantity,
                        notes = i.Notes
                    })
                }
            });
        });

        app.MapGet("/api/menu/categories", async () =>
        {
            // Both menu routes call EnsureCatalogIntegrityAsync before reading, so each read
            // follows that call.
            await _dataBaseService.EnsureCatalogIntegrityAsync();
            var categories = await _dataBaseService.GetMenuCategoriesAsync();
            return Results.Json(new
            {
                success = true,
                categories = categories
                    .OrderBy(c => c.Name)
                    .Select(c => new { id = c.Id, name = c.Name })
            });
        });

        app.MapGet("/api/menu/items", async () =>
        {
            await _dataBaseService.EnsureCatalogIntegrityAsync();
            var items = await _dataBaseService.GetAllMenuItemsAsync();
            var payload = new List<object>();
            foreach (var item in items.OrderBy(i => i.Name))
            {
                // Category ids are fetched one item at a time, in name order. A menu of n items
                // therefore makes n extra database calls per request.
                var categoryId = await _dataBaseService.GetCategoryIdForMenuItemAsync(item.Id);
                payload.Add(new
                {
                    id = item.Id,
                    name = item.Name,
                    price = item.Price,
                    barcode = item.Barcode,
                    categoryId
                });
            }

            return Results.Json(new { success = true, items = payload });
        });

        // Adds a menu item to the table's open order, creating the order if none is open. If the
        // order already has a line for the same item, the request is merged into that line.
        app.MapPost("/api/tables/{tableId:int}/items", async (int tableId, AddTableItemRequest request) =>
        {
            // Quantity defaults to 1 when the body omits it. Only an explicit zero or negative
            // quantity, or a missing or non-positive ItemId, is rejected here.
            if (request.ItemId <= 0 || request.Quantity <= 0)
            {
                return Results.Json(new { success = false, message = "Datos inválidos." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var table = await _dataBaseService.GetRestaurantTableByIdAsync(tableId);
            if (table is null)
            {
                return Results.Json(new { success = false, message = "Mesa no encontrada." }, statusCode: StatusCodes.Status404NotFound);
            }

            await _dataBaseService.EnsureCatalogIntegrityAsync();
            var menuItems = await _dataBaseService.GetAllMenuItemsAsync();
            // The item is found by scanning the full menu list after the integrity call.
            var menuItem = menuItems.FirstOrDefault(i => i.Id == request.ItemId);
            if (menuItem is null)
            {
                return Results.Json(new { success = false, message = "Producto no encontrado." }, statusCode: StatusCodes.Status404NotFound);
            }

            // A blank or missing username falls back to "mozo"; otherwise it is trimmed. The
            // send-order and pay routes follow the same rule.
            var username = string.IsNullOrWhiteSpace(request.Username) ? "mozo" : request.Username.Trim();
            var order = await _dataBaseService.GetOrCreateOpenOrderForTableAsync(tableId, username);
            // Existing lines keep their OrderLineId, which tells them apart from a newly added
            // line, since a new line gets none.
            var currentItems = await _dataBaseService.GetOrderItemsAsync(order.Id);
            var cart = currentItems.Select(i => new CartModel
            {
                itemID = i.ItemId,
                Name = i.Name,
                Icon = i.Icon,
                Price = i.Price,
                Quantity = i.Quantity,
                Notes = i.Notes ?? string.Empty,
                OrderLineId = i.Id
            }).ToList();

            // Lines are matched by menu item id, so adding the same product twice grows one line:
            // a quantity of 2 plus a request for 3 gives 5.
            var existing = cart.FirstOrDefault(c => c.itemID == menuItem.Id);
            if (existing is null)
            {
                // Notes on a new line are stored as sent, untrimmed. Notes on an existing line are
                // trimmed, and they replace the old notes only when the request's notes are
                // non-blank.
                cart.Add(new CartModel
                {
                    itemID = menuItem.Id,
                    Name = menuItem.Name,
                    Icon = menuItem.DisplayImage,
                    Price = menuItem.Price,
                    Quantity = request.Quantity,
                    Notes = request.Notes ?? string.Empty
                });
            }
            else
            {
                existing.Quantity += request.Quantity;
                if (!string.IsNullOrWhiteSpace(request.Notes))
                {
                    existing.Notes = request.Notes.Trim();
                }
            }

            // Tax is a percentage taken from the order: a subtotal of 200 at 21 gives 42 tax and a
            // total of 242. SyncTableCartResponseAsync uses the same arithmetic.
            var subtotal = cart.Sum(c => c.Amount);
            var taxPercentage = order.TaxPercentage;
            var taxAmount = subtotal * taxPercentage / 100m;
            var total = subtotal + taxAmount;

            await _dataBaseService.SyncOpenOrderItemsAsync(order.Id, cart, subtotal, taxPercentage, taxAmount, total);

            // itemCount counts units, not lines: lines with quantities 2 and 3 give 5.
            return Results.Json(new
            {
                success = true,
                orderId = order.Id,
                itemCount = cart.Sum(c => c.Quantity)
            });
        });

        // Sets one line's quantity, found by its line id rather than its menu item id. A quantity
        // of 0 removes the line.
        app.MapPatch("/api/tables/{tableId:int}/items/{lineId:long}", async (int tableId, long lineId, UpdateTableItemRequest request) =>
        {
            if (request.Quantity < 0)
            {
                return Results.Json(new { success = false, message = "Cantidad inválida." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var table = await _dataBaseService.GetRestaurantTableByIdAsync(tableId);
            if (table is null)
            {
                return Results.Json(new { success = false, message = "Mesa no encontrada." }, statusCode: StatusCodes.Status404NotFound);
            }

            var order = await _dataBaseService.GetOpenOrderByTableIdAsync(tableId);
            if (order is null)
            {
                return Results.Json(new { success = false, message = "No hay pedido abierto." }, statusCode: StatusCodes.Status404NotFound);
            }

            var currentItems = await _dataBaseService.GetOrderItemsAsync(order.Id);
            var cart = currentItems.Select(i => new CartModel
            {
                itemID = i.ItemId,
                Name = i.Name,
                Icon = i.Icon,
                Price = i.Price,
                Quantity = i.Quantity,
                Notes = i.Notes ?? string.Empty,
                OrderLineId = i.Id
            }).ToList();

            // lineId is matched against the OrderLineId of the stored lines, as returned in lineId
            // by the order endpoint.
            var existing = cart.FirstOrDefault(c => c.OrderLineId == lineId);
            if (existing is null)
            {
                return Results.Json(new { success = false, message = "Producto no encontrado en el pedido." }, statusCode: StatusCodes.Status404NotFound);
            }

            if (request.Quantity == 0)
            {
                cart.Remove(existing);
            }
            else
            {
                existing.Quantity = request.Quantity;
                // Blank notes leave the line's notes unchanged, so this route cannot clear notes.
                if (!string.IsNullOrWhiteSpace(request.Notes))
                {
                    existing.Notes = request.Notes.Trim();
                }
            }

            return await SyncTableCartResponseAsync(order, cart);
        });

        // Checks only for an open order. A lineId that is not in the order removes nothing, yet
        // the cart is still synced and the response reports success.
        app.MapDelete("/api/tables/{tableId:int}/items/{lineId:long}", async (int tableId, long lineId) =>
        {
            var order = await _dataBaseService.GetOpenOrderByTableIdAsync(tableId);
            if (order is null)
            {
                return Results.Json(new { success = false, message = "No hay pedido abierto." }, statusCode: StatusCodes.Status404NotFound);
            }

            var currentItems = await _dataBaseService.GetOrderItemsAsync(order.Id);
            // A line is removed by leaving it out of the rebuilt cart, which is then written back
            // in full.
            var cart = currentItems.Where(i => i.Id != lineId).Select(i => new CartModel
            {
                itemID = i.ItemId,
                Name = i.Name,
                Icon = i.Icon,
                Price = i.Price,
                Quantity = i.Quantity,
                Notes = i.Notes ?? string.Empty,
                OrderLineId = i.Id
            }).ToList();

            return await SyncTableCartResponseAsync(order, cart);
        });

        // Requires an existing table, an open order and at least one line. The only write here is
        // the audit call, and nothing in this handler changes the order.
        app.MapPost("/api/tables/{tableId:int}/send-order", async (int tableId, SendOrderRequest request) =>
        {
            var table = await _dataBaseService.GetRestaurantTableByIdAsync(tableId);
            if (table is null)
            {
                return Results.Json(new { success = false, message = "Mesa no encontrada." }, statusCode: StatusCodes.Status404NotFound);
            }

            var order = await _dataBaseService.GetOpenOrderByTableIdAsync(tableId);
            if (order is null)
            {
                return Results.Json(new { success = false, message = "No hay pedido para enviar." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var items = await _dataBaseService.GetOrderItemsAsync(order.Id);
            if (items.Length == 0)
            {
                return Results.Json(new { success = false, message = "Agregá productos antes de enviar." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var username = string.IsNullOrWhiteSpace(request.Username) ? "mozo" : request.Username.Trim();
            // The audit role is always "Mozo", and the details record the table number and the
            // total units.
            await _dataBaseService.LogAuditAsync(
                username,
                "Mozo",
                "SEND_TABLE_ORDER",
                "Order",
                order.Id,
                $"Pedido mesa #{tableId} enviado. {items.Sum(i => i.Quantity)} ítem(s).");

            return Results.Json(new
            {
                success = true,
                message = "Pedido enviado a cocina/caja.",
                orderId = order.Id,
                itemCount = items.Sum(i => i.Quantity)
            });
        });

        // Payment is handled entirely by PayOpenTableOrderAsync; this handler only normalizes the
        // inputs and shapes the reply.
        app.MapPost("/api/tables/{tableId:int}/pay", async (int tableId, PayTableRequest request) =>
        {
            // The method is trimmed and upper-cased, defaulting to "EFECTIVO": " tarjeta " becomes
            // "TARJETA".
            var paymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod) ? "EFECTIVO" : request.PaymentMethod.Trim().ToUpperInvariant();
            var username = string.IsNullOrWhiteSpace(request.Username) ? "mozo" : request.Username.Trim();

            // CashAmountReceived is passed on exactly as sent, including null.
            var (ok, message, result) = await _dataBaseService.PayOpenTableOrderAsync(
                tableId,
                paymentMethod,
                username,
                "Mozo",
                request.CashAmountReceived);

            // Every failure from the payment call, whatever its cause, becomes a 400 carrying the
            // returned message or a fixed fallback.
            if (!ok || result is null)
            {
                return Results.Json(new { success = false, message = message ?? "No se pudo cobrar." }, statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new
            {
                success = true,
                message = $"Cobro registrado por {result.ClosedByUser}.",
                payment = new
                {
                    orderId = result.OrderId,
                    tableId = result.TableId,
                    subtotal = result.Subtotal,
                    total = result.Total,
                    paymentMethod = result.PaymentMethod,
                    closedByUser = result.ClosedByUser,
                    cashChange = result.CashChange
                }
            });
        });
    }

    /// <summary>
    /// Recomputes the order totals from the edited cart using the order's tax percentage, writes
    /// the cart and totals back, and returns the shared success shape. An empty cart gives zero
    /// totals and an itemCount of 0.
    /// </summary>
    private async Task<IResult> SyncTableCartResponseAsync(Order order, List<CartModel> cart)
    {
        var subtotal = cart.Sum(c => c.Amount);
        var taxPercentage = order.TaxPercentage;
        var taxAmount = subtotal * taxPercentage / 100m;
        var total = subtotal + taxAmount;

        await _dataBaseService.SyncOpenOrderItemsAsync(order.Id, cart, subtotal, taxPercentage, taxAmount, total);

        return Results.Json(new
        {
            success = true,
            orderId = order.Id,
            itemCount = cart.Sum(c => c.Quantity)
        });
    }

    private static int ParsePort(string? baseUrl)
    {
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && uri.Port > 0)
        {
            return uri.Port;
        }

        return 5050;
    }

    /// <summary>
    /// Only the host part is guessed; the port is the one actually bound.
    /// </summary>
    private static string BuildSuggestedLanUrl(int port)
    {
        var host = GetPreferredLocalIpAddress();
        return $"http://{host}:{port}";
    }

    private static string GetPreferredLocalIpAddress()
    {
        try
        {
            foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address))
                {
                    return address.ToString();
                }
            }
        }
        catch
        {
            // Fallback below.
        }

        return "127.0.0.1";
    }

    /// <summary>
    /// JSON body of the add-item route. Under the web serializer defaults, property names bind
    /// case-insensitively.
    /// </summary>
    private sealed class AddTableItemRequest
    {
        public int ItemId { get; set; }
        public int Quantity { get; set; } = 1;
        public string? Notes { get; set; }
        public string? Username { get; set; }
    }

    /// <summary>
    /// Body of the line-update route. Quantity defaults to 0 when omitted, and a quantity of 0
    /// removes the line.
    /// </summary>
    private sealed class UpdateTableItemRequest
    {
        public int Quantity { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Body of the send-order route; it carries only the username used for the audit entry.
    /// </summary>
    private sealed class SendOrderRequest
    {
        public string? Username { get; set; }
    }

    /// <summary>
    /// Body of the pay route. Every field is optional: the handler defaults the username and method
    /// and passes the cash amount through.
    /// </summary>
    private sealed class PayTableRequest
    {
        public string? Username { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal? CashAmountReceived { get; set; }
    }
}
