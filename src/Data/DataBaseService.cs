/*
 * Keeps the point-of-sale data in one local SQLite file: the menu catalog, restaurant tables,
 * orders and their items, cash movements, cash register sessions and closes, and an audit log.
 * Most public queries and commands first await a one-time lazy initialization that creates tables,
 * adds newer columns, updates old orders, seeds the catalog and the tables, and repairs
 * item-to-category mappings. A table order is opened empty, has its items replaced on each sync,
 * and is then paid. Each finished sale, counter or table, writes an income cash movement in the
 * same transaction as the order. Cash movements stay pending until a register close settles them,
 * and the close totals are computed from exactly those pending movements. Failures are mostly
 * returned as Spanish error strings or result tuples rather than thrown.
 */
using System.IO;
using System.Collections.Generic;  
using System.Threading.Tasks;
using RestaurantPosMAUI.Models;
using RestaurantPosMAUI.Services;
using SQLite;
using RestaurantPosMAUI.Data.Seed;
using System.Text.Json;



namespace RestaurantPosMAUI.Data
{
    /// <summary>
    /// Servicio de base de datos SQLite asíncrono
    /// IAsyncDisposable garantiza el cierre seguro de la conexión
    /// </summary>
    public class DataBaseService : IAsyncDisposable
    {
        /// <summary>
        /// Compared against the number stored in Preferences. When the stored value is lower,
        /// SeedDataAsync wipes categories, items and mappings and reloads them. Raising this from 4
        /// to 5 therefore reseeds every installation on its next start and discards catalog edits
        /// made in the app.
        /// </summary>
        private const int CatalogVersion = 4;
        /// <summary>
        /// The applied version lives in Preferences, outside the database. An empty category table
        /// still forces a reseed even when the stored version is current.
        /// </summary>
        private const string CatalogVersionKey = "CatalogVersion";

        /// <summary>
        /// Single async connection shared by every method; multi-row writes go through
        /// RunInTransactionAsync on it.
        /// </summary>
        private readonly SQLiteAsyncConnection _connection;
        /// <summary>
        /// Used only by the background image caching that follows a seed from the packaged JSON.
        /// </summary>
        private readonly ProductImageCache _imageCache;
        /// <summary>
        /// Serializes the first initialization so concurrent callers run InitializeDataBaseAsync
        /// once. _isInitialized becomes true only after that call finishes without throwing, so a
        /// failed start is retried on the next call.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new(1, 1);
        private bool _isInitialized;

        public DataBaseService(ProductImageCache imageCache)
        {
            _imageCache = imageCache;
            string databasePath = Path.Combine(
                FileSystem.AppDataDirectory,
                "restpos.db3");

            // Opens or creates restpos.db3 in the app data directory with read-write, create and
            // shared-cache flags. Schema work is left to EnsureInitializedAsync.
            _connection = new SQLiteAsyncConnection(
                databasePath,
                SQLiteOpenFlags.ReadWrite |
                SQLiteOpenFlags.Create |
                SQLiteOpenFlags.SharedCache);
        }

        private async Task EnsureInitializedAsync()
        {
            // Fast path once initialization has succeeded; no lock is taken.
            if (_isInitialized)
                return;

            await _initLock.WaitAsync();
            try
            {
                // Second check after acquiring the lock. A caller that waited while another caller
                // finished initializing returns here instead of running the sequence a second
                // time.
                if (_isInitialized)
                    return;

                // If this throws, the flag stays false and the exception reaches the caller; the
                // finally block still releases the lock.
                await InitializeDataBaseAsync();
                _isInitialized = true;
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// Renames the four English category names to Spanish, matching case-insensitively, so a
        /// stored "main course" becomes "Plato principal". Names that are not in the map, including
        /// names already in Spanish, are left untouched, so repeated runs change nothing. A null
        /// name is looked up as empty and never matches.
        /// </summary>
        private async Task EnsureCategoryNamesInSpanishAsync()
        {
            var categories = await _connection.Table<MenuCategory>().ToListAsync();
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Beverages"] = "Bebidas",
                ["Main Course"] = "Plato principal",
                ["Desserts"] = "Postres",
                ["Fast Food"] = "Comida rápida"
            };

            foreach (var c in categories)
            {
                if (map.TryGetValue(c.Name ?? string.Empty, out var spanish))
                {
                    c.Name = spanish;
                    await _connection.UpdateAsync(c);
                }
            }
        }

        /// <summary>
        /// Crea las tablas, aplica las migraciones e inserta los datos semilla si el catálogo está vacío o cambió su versión
        /// </summary>
        public async Task InitializeDataBaseAsync()
        {
            // The order of steps matters. Tables come first, then the ALTER TABLE column additions
            // that the later UPDATE and seed inserts rely on. Then come the legacy status update,
            // catalog and table seeding, the Spanish rename, and last the mapping check, which
            // compares category names as they stand after the rename. Each step can be repeated
            // without harm.
            await _connection.CreateTableAsync<MenuCategory>();
            await _connection.CreateTableAsync<MenuItem>();
            await _connection.CreateTableAsync<MenuItemCategoryMapping>();
            await _connection.CreateTableAsync<Order>();
            await _connection.CreateTableAsync<OrderItem>();
            await _connection.CreateTableAsync<RestaurantTable>();
            await _connection.CreateTableAsync<CashMovement>();
            await _connection.CreateTableAsync<CashRegisterClose>();
            await _connection.CreateTableAsync<CashRegisterSession>();
            await _connection.CreateTableAsync<PosAuditLog>();
            await EnsureMenuItemColumnsAsync();
            await EnsureOrderColumnsAsync();
            await EnsureOrderItemColumnsAsync();
            await EnsureCashMovementColumnsAsync();
            await EnsureCashRegisterSessionColumnsAsync();
            await EnsureCashRegisterCloseColumnsAsync();
            // Must follow EnsureOrderColumnsAsync, because the Status column it updates may just
            // have been added with NULL values.
            await MigrateLegacyOrdersAsync();
            // The catalog seed can replace every category, item and mapping, so the rename and the
            // mapping check run after it.
            await SeedDataAsync();
            await SeedRestaurantTablesAsync();
            await EnsureCategoryNamesInSpanishAsync();
            await EnsureCategoryMappingsIntegrityAsync();
        }

        /// <summary>
        /// Adds catalog columns one ALTER TABLE at a time. SQLite rejects adding a column that
        /// already exists, so each column's failure is swallowed on its own and the loop moves on
        /// to the next one. Any other error on a column is swallowed the same way.
        /// </summary>
        private async Task EnsureMenuItemColumnsAsync()
        {
            var columns = new[]
            {
                ("Barcode", "TEXT"),
                ("ImageUrl", "TEXT"),
                ("ImagePath", "TEXT"),
                ("Brand", "TEXT"),
                ("Presentation", "TEXT"),
                ("CapacityValue", "REAL"),
                ("CapacityUnit", "TEXT"),
                ("CapacityLabel", "TEXT"),
                ("Subcategory", "TEXT"),
                ("Country", "TEXT")
            };

            foreach (var (name, type) in columns)
            {
                try
                {
                    // Identifiers cannot be passed as ? parameters, so the fixed name and type
                    // from the array are interpolated into the statement.
                    await _connection.ExecuteAsync($"ALTER TABLE MenuItem ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }
        }

        /// <summary>
        /// Same add-and-ignore pattern for orders. These columns hold the sale type, table link,
        /// status, timestamps, tax and cash-payment fields used by the order methods below.
        /// </summary>
        private async Task EnsureOrderColumnsAsync()
        {
            var columns = new[]
            {
                ("SaleType", "TEXT"),
                ("TableId", "INTEGER"),
                ("Status", "TEXT"),
                ("OpenedAt", "TEXT"),
                ("ClosedAt", "TEXT"),
                ("ClosedByUser", "TEXT"),
                ("Subtotal", "REAL"),
                ("TaxAmount", "REAL"),
                ("TaxPercentage", "INTEGER"),
                ("CashAmountReceived", "REAL"),
                ("CashChange", "REAL")
            };

            foreach (var (name, type) in columns)
            {
                try
                {
                    // Order is a SQL keyword, so the table name must be quoted.
                    await _connection.ExecuteAsync($"ALTER TABLE \"Order\" ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }
        }

        /// <summary>
        /// Adds the session and settlement links on CashMovement, then period columns on
        /// CashRegisterClose. Those close columns are different from the ones added by
        /// EnsureCashRegisterCloseColumnsAsync.
        /// </summary>
        private async Task EnsureCashMovementColumnsAsync()
        {
            var columns = new[]
            {
                ("CashRegisterSessionId", "INTEGER"),
                ("SettledInCloseId", "INTEGER")
            };

            foreach (var (name, type) in columns)
            {
                try
                {
                    await _connection.ExecuteAsync($"ALTER TABLE CashMovement ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }

            var closeColumns = new[]
            {
                ("CashRegisterSessionId", "INTEGER"),
                ("PeriodStartedAt", "TEXT"),
                ("MovementCount", "INTEGER")
            };

            foreach (var (name, type) in closeColumns)
            {
                try
                {
                    await _connection.ExecuteAsync(
                        $"ALTER TABLE CashRegisterClose ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }
        }

        /// <summary>
        /// Single optional column for per-item notes; an existing column makes the statement fail,
        /// and the failure is ignored.
        /// </summary>
        private async Task EnsureOrderItemColumnsAsync()
        {
            try
            {
                await _connection.ExecuteAsync("ALTER TABLE OrderItem ADD COLUMN Notes TEXT");
            }
            catch
            {
                // La columna ya existe
            }
        }

        /// <summary>
        /// Orders whose Status is NULL or empty, such as rows stored before the column existed, get
        /// the literal 'CLOSED'. Any failure is swallowed so that startup continues.
        /// </summary>
        private async Task MigrateLegacyOrdersAsync()
        {
            try
            {
                await _connection.ExecuteAsync(
                    "UPDATE \"Order\" SET Status = 'CLOSED' WHERE Status IS NULL OR Status = ''");
            }
            catch
            {
                // Sin pedidos legacy
            }
        }

        /// <summary>
        /// Seeds 12 active tables only when the table is empty; the 00 format gives the names "Mesa
        /// 01" through "Mesa 12". Any existing row, even an inactive one, prevents seeding.
        /// </summary>
        private async Task SeedRestaurantTablesAsync()
        {
            var count = await _connection.Table<RestaurantTable>().CountAsync();
            if (count > 0)
                return;

            var tables = Enumerable.Range(1, 12)
                .Select(n => new RestaurantTable
                {
                    Number = n,
                    Name = $"Mesa {n:00}",
                    IsActive = true
                })
                .ToList();

            await _connection.InsertAllAsync(tables);
        }

        public async Task<RestaurantTable[]> GetRestaurantTablesAsync()
        {
            await EnsureInitializedAsync();
            // Inactive tables are hidden; the rest are sorted by their number, not by their id.
            return await _connection.Table<RestaurantTable>()
                .Where(t => t.IsActive)
                .OrderBy(t => t.Number)
                .ToArrayAsync();
        }

        /// <summary>
        /// Builds a state for each table from every table-service order with a TableId: the open
        /// order plus the orders closed within the given calendar day. All such orders are loaded
        /// and grouped in memory. A table with no such orders gets no entry, so a missing key means
        /// the table has no open or closed orders.
        /// </summary>
        public async Task<Dictionary<int, TableStateInfo>> GetTableStatesAsync(DateTime? day = null)
        {
            await EnsureInitializedAsync();

            // Only the date part of the anchor is used; the window runs from midnight, inclusive,
            // to the next midnight, exclusive.
            var anchor = day ?? DateTime.Today;
            var start = anchor.Date;
            var end = start.AddDays(1);

            var mesaOrders = await _connection.Table<Order>()
                .Where(o => o.SaleType == SaleTypes.Mesa && o.TableId != null)
                .ToListAsync();

            var result = new Dictionary<int, TableStateInfo>();

            foreach (var group in mesaOrders.GroupBy(o => o.TableId!.Value))
            {
                // If a table has more than one open order, only the first one returned is
                // considered.
                var open = group.FirstOrDefault(o => o.Status == OrderStatuses.Open);
                var closedToday = group
                    .Where(o => o.Status == OrderStatuses.Closed
                        && o.ClosedAt >= start
                        && o.ClosedAt < end)
                    .ToList();

                var info = new TableStateInfo
                {
                    HasOpenOrder = open is not null,
                    OpenOrderId = open?.Id,
                    ClosedOrdersToday = closedToday.Count,
                    ClosedTotalToday = closedToday.Sum(o => o.TotalAmountPaid)
                };

                if (open is not null)
                {
                    // Example: item quantities 2 and 1 give OpenItemCount 3. While TotalAmountPaid
                    // is still 0, item amounts 1500 and 700 plus a TaxAmount of 462 give an
                    // OpenOrderTotal of 2662.
                    var items = await GetOrderItemsAsync(open.Id);
                    info.OpenItemCount = items.Sum(i => i.Quantity);
                    info.OpenOrderTotal = open.TotalAmountPaid > 0
                        ? open.TotalAmountPaid
                        : items.Sum(i => i.Amount) + open.TaxAmount;
                    // An open order with no items is reported as not open and its id is cleared,
                    // so the empty order created by GetOrCreateOpenOrderForTableAsync does not
                    // mark the table as busy.
                    info.HasOpenOrder = info.OpenItemCount > 0;
                    info.OpenOrderId = info.HasOpenOrder ? open.Id : null;
                }

                result[group.Key] = info;
            }

            return result;
        }

        /// <summary>
        /// Compatibilidad: resumen derivado de pedidos de mesa (abierto + cerrados en la fecha).
        /// </summary>
        [Obsolete("Usar GetTableStatesAsync")]
        public async Task<Dictionary<int, TableDaySummary>> GetTableDaySummariesAsync(DateTime? day = null)
        {
            // Example: 2 orders closed today plus an open order with items give an OrderCount of
            // 3. TotalAmount adds the open order's running total to the closed sum.
            var states = await GetTableStatesAsync(day);
            return states.ToDictionary(
                kv => kv.Key,
                kv => new TableDaySummary
                {
                    OrderCount = kv.Value.ClosedOrdersToday + (kv.Value.HasOpenOrder ? 1 : 0),
                    TotalAmount = kv.Value.ClosedTotalToday + kv.Value.OpenOrderTotal
                });
        }

        /// <summary>
        /// Garantiza la inicialización de la base y la integridad de los mappings de categorías.
        /// </summary>
        public async Task EnsureCatalogIntegrityAsync()
        {
            // Initialization already runs the mapping check once; this call runs it again, so
            // mappings that break after startup are also rebuilt.
            await EnsureInitializedAsync();
            await EnsureCategoryMappingsIntegrityAsync();
        }

        public async Task<MenuCategory[]> GetMenuCategoriesAsync()
        {
            await EnsureInitializedAsync();
            return await _connection.Table<MenuCategory>().ToArrayAsync();
        }

        public async Task<MenuItem?> GetMenuItemByBarcodeAsync(string barcode)
        {
            await EnsureInitializedAsync();
            // Surrounding whitespace is ignored, and a blank code returns null without querying.
            // The match against the stored Barcode is exact.
            var code = barcode.Trim();
            if (code.Length == 0)
                return null;

            return await _connection.Table<MenuItem>()
                .Where(m => m.Barcode == code)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Resolves a category's products through the mapping table. It falls back to matching item
        /// Subcategory text against the category name when the category has no mappings or when its
        /// mappings match no existing item. An unknown category id gives an empty array.
        /// </summary>
        public async Task<MenuItem[]> GetMenuItemsByCategoryAsync(int categoryId)
        {
            await EnsureInitializedAsync();
            var mappings = await _connection.Table<MenuItemCategoryMapping>()
                .Where(m => m.MenuCategoryId == categoryId)
                .ToListAsync();

            if (mappings.Count == 0)
            {
                var category = await _connection.FindAsync<MenuCategory>(categoryId);
                return category is null
                    ? Array.Empty<MenuItem>()
                    : await GetMenuItemsBySubcategoryNameAsync(category.Name);
            }

            var itemIds = mappings.Select(m => m.MenuItemId).Distinct().ToArray();
            // Builds one placeholder per id, so ids 4, 9 and 15 give "?,?,?" and the ids are bound
            // as parameters. Distinct keeps duplicate mappings from adding repeated placeholders.
            var placeholders = string.Join(",", Enumerable.Repeat("?", itemIds.Length));
            var query =
            $@"SELECT *
            FROM MenuItem
            WHERE Id IN ({placeholders})
            ORDER BY Name COLLATE NOCASE";

            var items = await _connection.QueryAsync<MenuItem>(query, itemIds.Cast<object>().ToArray());
            if (items.Count > 0)
                return items.ToArray();

            var fallbackCategory = await _connection.FindAsync<MenuCategory>(categoryId);
            return fallbackCategory is null
                ? Array.Empty<MenuItem>()
                : await GetMenuItemsBySubcategoryNameAsync(fallbackCategory.Name);
        }

        /// <summary>
        /// Loads every item and compares normalized keys in memory. "Postres" therefore matches a
        /// Subcategory of " postres ", and accents on á, é, í, ó and ú are ignored. Results are
        /// sorted by name, ignoring case.
        /// </summary>
        private async Task<MenuItem[]> GetMenuItemsBySubcategoryNameAsync(string categoryName)
        {
            var key = NormalizeCategoryKey(categoryName);
            var all = await _connection.Table<MenuItem>().ToListAsync();
            return all
                .Where(i => NormalizeCategoryKey(i.Subcategory ?? string.Empty) == key)
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Base existente sin mapping espejo o con mappings huérfanos: reconstruye los mappings de categorías.
        /// </summary>
        private async Task EnsureCategoryMappingsIntegrityAsync()
        {
            // Nothing can be mapped while either the item table or the category table is empty, so
            // the check stops.
            var items = await _connection.Table<MenuItem>().ToListAsync();
            if (items.Count == 0)
                return;

            var categories = await _connection.Table<MenuCategory>().ToListAsync();
            if (categories.Count == 0)
                return;

            var mappings = await _connection.Table<MenuItemCategoryMapping>().ToListAsync();
            var categoryIds = categories.Select(c => c.Id).ToHashSet();
            var itemIds = items.Select(i => i.Id).ToHashSet();

            // A mapping counts as valid only when both its category and its item still exist.
            var validMappings = mappings.Count(m =>
                categoryIds.Contains(m.MenuCategoryId) && itemIds.Contains(m.MenuItemId));

            var itemsWithSubcategory = items.Count(i => !string.IsNullOrWhiteSpace(i.Subcategory));

            // The current mappings are kept when at least one is valid and either no item has a
            // subcategory or the valid mappings reach 80% of the items that have one. With 100
            // such items, 80 valid mappings keep the table and 79 trigger a rebuild.
            if (validMappings > 0 &&
                (itemsWithSubcategory == 0 || validMappings >= itemsWithSubcategory * 0.8))
            {
                return;
            }

            await RebuildCategoryMappingsAsync(items, categories);
        }

        private async Task RebuildCategoryMappingsAsync(
            List<MenuItem> items,
            List<MenuCategory> categories)
        {
            // Every mapping is deleted first, then the table is refilled from the packaged seed or
            // from subcategories. If neither source produces a row, the table stays empty, and the
            // next integrity check tries again because it finds no valid mapping.
            await _connection.DeleteAllAsync<MenuItemCategoryMapping>();

            var seed = await LoadMauiSeedAsync();
            // The seed's mappings are used only when at least one stored category has the same id
            // and name as a seed category. Seed mappings whose category or item no longer exists
            // are dropped, and if none remain the subcategory path runs.
            if (seed?.MenuItemCategoryMappings.Count > 0 &&
                categories.Any(c => seed.MenuCategories.Any(sc => sc.Id == c.Id && sc.Name == c.Name)))
            {
                var validCategoryIds = categories.Select(c => c.Id).ToHashSet();
                var validItemIds = items.Select(i => i.Id).ToHashSet();

                var fromSeed = seed.MenuItemCategoryMappings
                    .Where(m => validCategoryIds.Contains(m.MenuCategoryId)
                        && validItemIds.Contains(m.MenuItemId))
                    .Select(m => new MenuItemCategoryMapping
                    {
                        MenuCategoryId = m.MenuCategoryId,
                        MenuItemId = m.MenuItemId
                    })
                    .ToList();

                if (fromSeed.Count > 0)
                {
                    await _connection.InsertAllAsync(fromSeed);
                    return;
                }
            }

            // Maps each normalized name to a category id. When two categories normalize to the
            // same key, the first in the list wins. Items whose subcategory matches no category
            // get no mapping.
            var categoryByName = categories
                .GroupBy(c => NormalizeCategoryKey(c.Name))
                .ToDictionary(g => g.Key, g => g.First().Id);

            var fromSubcategory = new List<MenuItemCategoryMapping>();
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Subcategory))
                    continue;

                if (categoryByName.TryGetValue(NormalizeCategoryKey(item.Subcategory), out var categoryId))
                {
                    fromSubcategory.Add(new MenuItemCategoryMapping
                    {
                        MenuCategoryId = categoryId,
                        MenuItemId = item.Id
                    });
                }
            }

            if (fromSubcategory.Count > 0)
                await _connection.InsertAllAsync(fromSubcategory);
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture and removes the acute accent from vowels,
        /// so " Comida Rápida" becomes "comida rapida". Lowercasing first means uppercase accented
        /// vowels are covered too; other marks such as ñ or ü are kept.
        /// </summary>
        private static string NormalizeCategoryKey(string value) =>
            value.Trim().ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i")
                .Replace("ó", "o").Replace("ú", "u");

        public async Task SeedDataAsync()
        {
            // Reseeds when the stored version is below CatalogVersion or when no category row
            // exists. Only the three catalog tables are cleared; orders, order items, restaurant
            // tables, cash data and audit rows are not touched.
            var currentVersion = Preferences.Default.Get(CatalogVersionKey, 0);
            var firstCategory = await _connection.Table<MenuCategory>().FirstOrDefaultAsync();
            var needsCatalogSeed = currentVersion < CatalogVersion
                || firstCategory is null;

            if (!needsCatalogSeed)
                return;

            await _connection.DeleteAllAsync<MenuItemCategoryMapping>();
            await _connection.DeleteAllAsync<MenuItem>();
            await _connection.DeleteAllAsync<MenuCategory>();

            var seed = await LoadMauiSeedAsync();
            // Falls back to the compiled-in SeedData when the packaged JSON is missing, unreadable
            // or has no items.
            if (seed is null || seed.MenuItems.Count == 0)
            {
                var categories = SeedData.GetMenuCategories();
                var menuItems = SeedData.GetMenuItems();
                var mappings = SeedData.GetMenuItemCategoryMappings();

                // "OR REPLACE" writes the seed's own ids; a plain insert would renumber them after
                // the AUTOINCREMENT sequence and leave the mappings pointing elsewhere.
                await _connection.InsertAllAsync(categories, "OR REPLACE");
                await _connection.InsertAllAsync(menuItems, "OR REPLACE");
                await _connection.InsertAllAsync(mappings);
                // The version is recorded only after the inserts succeed, so an exception before
                // this point leaves the old value and the seed runs again on the next start.
                Preferences.Default.Set(CatalogVersionKey, CatalogVersion);
                return;
            }

            // Copies the seed records into entities and keeps their explicit ids, which the seed
            // mappings refer to. Items without an icon get meal.png, a null description becomes
            // empty, and a null country becomes "AR".
            List<MenuCategory> categoriesToInsert = seed.MenuCategories.Select(c => new MenuCategory
            {
                Id = c.Id,
                Name = c.Name,
                Icon = c.Icon
            }).ToList();

            var itemsToInsert = seed.MenuItems.Select(i => new MenuItem
            {
                Id = i.Id,
                Name = i.Name,
                Icon = string.IsNullOrWhiteSpace(i.Icon) ? "meal.png" : i.Icon,
                Description = i.Description ?? string.Empty,
                Price = i.Price,
                Barcode = i.Barcode,
                ImageUrl = i.ImageUrl,
                Brand = i.Brand,
                Presentation = i.Presentation,
                CapacityValue = i.CapacityValue,
                CapacityUnit = i.CapacityUnit,
                CapacityLabel = i.CapacityLabel,
                Subcategory = i.Subcategory,
                Country = i.Country ?? "AR"
            }).ToList();

            var mappingsToInsert = seed.MenuItemCategoryMappings.Select(m => new MenuItemCategoryMapping
            {
                MenuCategoryId = m.MenuCategoryId,
                MenuItemId = m.MenuItemId
            }).ToList();

            await _connection.InsertAllAsync(categoriesToInsert, "OR REPLACE");
            await _connection.InsertAllAsync(itemsToInsert, "OR REPLACE");
            // Mappings are inserted plainly, after both tables they reference have been filled.
            await _connection.InsertAllAsync(mappingsToInsert);
            Preferences.Default.Set(CatalogVersionKey, CatalogVersion);

            // Image downloads run in the background and are not awaited, so initialization does
            // not wait on the network. Errors are absorbed per item inside
            // CacheProductImagesAsync. This happens only on the JSON seed path, not for SeedData.
            _ = Task.Run(() => CacheProductImagesAsync(itemsToInsert));
        }

        /// <summary>
        /// Reads maui_seed.json from the app package and deserializes it with case-insensitive
        /// property names. Any failure, including a missing file or malformed JSON, returns null so
        /// that callers take their fallback path.
        /// </summary>
        private static async Task<MauiSeedDocument?> LoadMauiSeedAsync()
        {
            try
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync("maui_seed.json");
                return await JsonSerializer.DeserializeAsync<MauiSeedDocument>(
                    stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Skips items that lack either a barcode or an image URL, and items for which the cache
        /// returns a blank path. An exception on one item is swallowed so the remaining items are
        /// still processed.
        /// </summary>
        private async Task CacheProductImagesAsync(List<MenuItem> items)
        {
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Barcode) || string.IsNullOrWhiteSpace(item.ImageUrl))
                    continue;

                try
                {
                    var localPath = await _imageCache.EnsureCachedAsync(item.Barcode, item.ImageUrl);
                    if (string.IsNullOrWhiteSpace(localPath))
                        continue;

                    item.ImagePath = localPath;
                    // Only the path is written, so edits made meanwhile to the product are kept.
                    await _connection.ExecuteAsync("UPDATE MenuItem SET ImagePath = ? WHERE Id = ?", localPath, item.Id);
                }
                catch
                {
                    // Seguir con el siguiente producto
                }
            }
        }

        /// <summary>
        /// Registra la venta y su movimiento de caja en una sola transacción atómica
        /// </summary>
        public async Task<(long? OrderId, string? Error)> PlaceOrderAsync(
            OrderModel model,
            string username,
            decimal subtotal,
            decimal taxAmount,
            int taxPercentage,
            decimal? cashAmountReceived = null,
            decimal? cashChange = null)
        {
            // Records a counter or one-step sale as an order that is already closed, with its
            // opened and closed times equal, so the open-table lookups never return it.
            await EnsureInitializedAsync();

            DateTime now = DateTime.Now;
            var order = new Order
            {
                OrderDate = now,
                OpenedAt = now,
                ClosedAt = now,
                ClosedByUser = username,
                Status = OrderStatuses.Closed,
                PaymentMode = model.PaymentMode,
                Subtotal = subtotal,
                TaxAmount = taxAmount,
                TaxPercentage = taxPercentage,
                TotalAmountPaid = model.TotalAmountPaid,
                TotalItemsCount = model.Items.Sum(i => i.Quantity),
                SaleType = model.SaleType,
                TableId = model.TableId,
                CashAmountReceived = cashAmountReceived,
                CashChange = cashChange
            };

            // The open session id is read before the transaction. With no open session the
            // movement gets a null session, and it is attached later by the next session opened or
            // by the next close.
            var openSessionId = await GetOpenCashRegisterSessionIdAsync();

            try
            {
                await _connection.RunInTransactionAsync(conn =>
                {
                    // Insert fills order.Id from the auto-increment key, and both the items and
                    // the cash movement reference that id, so the order must be inserted before
                    // them.
                    conn.Insert(order);

                    foreach (var item in model.Items)
                    {
                        // The caller's item objects are changed in place: each one receives the
                        // new OrderId.
                        item.OrderId = order.Id;
                        conn.Insert(item);
                    }

                    conn.Insert(BuildSaleCashMovement(order, username, now, openSessionId));
                });
            }
            catch
            {
                // Any exception rolls back the whole transaction, so the order, its items and the
                // movement are all discarded together; the caller gets only a generic message.
                return (null, "Error al registrar la venta.");
            }

            return (order.Id, null);
        }

        /// <summary>
        /// Matches only table-service orders that are open; if several exist, one of them is
        /// returned.
        /// </summary>
        public async Task<Order?> GetOpenOrderByTableIdAsync(int tableId)
        {
            await EnsureInitializedAsync();
            return await _connection.Table<Order>()
                .Where(o => o.TableId == tableId
                    && o.SaleType == SaleTypes.Mesa
                    && o.Status == OrderStatuses.Open)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the table's existing open order, or inserts an empty one with zero totals and no
        /// payment mode; InsertAsync sets order.Id before it is returned. ClosedByUser holds the
        /// opening user until CloseOrderAsync overwrites it.
        /// </summary>
        public async Task<Order> GetOrCreateOpenOrderForTableAsync(int tableId, string username)
        {
            await EnsureInitializedAsync();

            var existing = await GetOpenOrderByTableIdAsync(tableId);
            if (existing is not null)
                return existing;

            var now = DateTime.Now;
            var order = new Order
            {
                OrderDate = now,
                OpenedAt = now,
                Status = OrderStatuses.Open,
                SaleType = SaleTypes.Mesa,
                TableId = tableId,
                ClosedByUser = username,
                PaymentMode = string.Empty,
                TotalItemsCount = 0,
                TotalAmountPaid = 0
            };

            await _connection.InsertAsync(order);
            return order;
        }

        /// <summary>
        /// Replaces the whole item list of an open order with the cart contents and stores the
        /// totals supplied by the caller; nothing is recomputed here. Missing or non-open orders
        /// are ignored without error. Because the delete and the reinsert share one transaction, a
        /// failure leaves the previous items and totals as they were.
        /// </summary>
        public async Task SyncOpenOrderItemsAsync(
            long orderId,
            IReadOnlyList<CartModel> cartItems,
            decimal subtotal,
            int taxPercentage,
            decimal taxAmount,
            decimal total)
        {
            await EnsureInitializedAsync();

            var order = await _connection.FindAsync<Order>(orderId);
            if (order is null || order.Status != OrderStatuses.Open)
                return;

            await _connection.RunInTransactionAsync(conn =>
            {
                conn.Execute("DELETE FROM OrderItem WHERE OrderId = ?", orderId);

                foreach (var item in cartItems)
                {
                    conn.Insert(new OrderItem
                    {
                        OrderId = orderId,
                        ItemId = item.itemID,
                        Name = item.Name,
                        Icon = item.Icon,
                        Price = item.Price,
                        Quantity = item.Quantity,
                        Notes = string.IsNullOrWhiteSpace(item.Notes) ? null : item.Notes.Trim()
                    });
                }

                order.Subtotal = subtotal;
                order.TaxPercentage = taxPercentage;
                order.TaxAmount = taxAmount;
                order.TotalAmountPaid = total;
                // Counts units, not lines: quantities 2 and 3 give 5.
                order.TotalItemsCount = cartItems.Sum(c => c.Quantity);
                conn.Update(order);
            });
        }

        public async Task<Order?> GetOrderByIdAsync(long orderId)
        {
            await EnsureInitializedAsync();
            return await _connection.FindAsync<Order>(orderId);
        }

        public async Task<RestaurantTable?> GetRestaurantTableByIdAsync(int tableId)
        {
            await EnsureInitializedAsync();
            return await _connection.FindAsync<RestaurantTable>(tableId);
        }

        public async Task<(bool Success, string? Error)> CloseOrderAsync(
            long orderId,
            string paymentMethod,
            string username,
            decimal subtotal,
            decimal taxAmount,
            int taxPercentage,
            decimal total,
            decimal? cashAmountReceived = null,
            decimal? cashChange = null)
        {
            await EnsureInitializedAsync();

            // Closing is idempotent: an order that is already closed returns success without
            // writing a second cash movement. Any status other than open or closed is rejected.
            var order = await _connection.FindAsync<Order>(orderId);
            if (order is null)
                return (false, "Pedido no encontrado.");

            if (order.Status == OrderStatuses.Closed)
                return (true, null);

            if (order.Status != OrderStatuses.Open)
                return (false, "El pedido no está abierto.");

            var closedAt = DateTime.Now;
            order.Status = OrderStatuses.Closed;
            order.ClosedAt = closedAt;
            // OrderDate moves to the payment time, so lists sorted by OrderDate place a table sale
            // at the time it was paid rather than when it was opened.
            order.OrderDate = closedAt;
            order.ClosedByUser = username;
            order.PaymentMode = paymentMethod;
            order.Subtotal = subtotal;
            order.TaxAmount = taxAmount;
            order.TaxPercentage = taxPercentage;
            order.TotalAmountPaid = total;
            order.CashAmountReceived = cashAmountReceived;
            order.CashChange = cashChange;

            var openSessionId = await GetOpenCashRegisterSessionIdAsync();

            try
            {
                await _connection.RunInTransactionAsync(conn =>
                {
                    // The order update and its sale movement commit together or not at all. On
                    // failure, the in-memory order object still holds the closed values even
                    // though the database row was not changed.
                    conn.Update(order);
                    conn.Insert(BuildSaleCashMovement(order, username, closedAt, openSessionId));
                });
            }
            catch
            {
                return (false, "No se pudo cerrar la venta.");
            }

            return (true, null);
        }

        /// <summary>
        /// Charges a table's open order. The payment code must appear in PaymentMethods.All. Totals
        /// are recomputed from the stored items and the tax percentage saved on the order. Example:
        /// items 2 × 500 and 1 × 300 give a subtotal of 1300; at 21% the tax is 273 and the total
        /// 1573; paying 2000 in EFECTIVO gives change of 427.
        /// </summary>
        public async Task<(bool Success, string? Error, PayTableOrderResult? Result)> PayOpenTableOrderAsync(
            int tableId,
            string paymentMethod,
            string username,
            string role = "Mozo",
            decimal? cashAmountReceived = null)
        {
            await EnsureInitializedAsync();

            if (string.IsNullOrWhiteSpace(paymentMethod)
                || PaymentMethods.All.All(p => p.Code != paymentMethod))
            {
                return (false, "Método de pago inválido.", null);
            }

            var table = await GetRestaurantTableByIdAsync(tableId);
            if (table is null)
                return (false, "Mesa no encontrada.", null);

            var order = await GetOpenOrderByTableIdAsync(tableId);
            if (order is null)
                return (false, "No hay pedido abierto en esta mesa.", null);

            var items = await GetOrderItemsAsync(order.Id);
            if (items.Length == 0)
                return (false, "Agregá productos antes de cobrar.", null);

            var subtotal = items.Sum(i => i.Price * i.Quantity);
            var taxPercentage = order.TaxPercentage;
            var taxAmount = subtotal * taxPercentage / 100m;
            var total = subtotal + taxAmount;

            decimal? cashReceived = null;
            decimal? cashChange = null;

            // Only EFECTIVO requires and records the cash received; for other methods both cash
            // fields stay null. Insufficient cash is rejected before anything is written.
            if (paymentMethod == "EFECTIVO")
            {
                if (cashAmountReceived is null || cashAmountReceived.Value < total)
                    return (false, "El efectivo recibido debe ser mayor o igual al total.", null);

                cashReceived = cashAmountReceived;
                cashChange = cashAmountReceived.Value - total;
            }

            // A blank username is recorded as "mozo"; otherwise the name is trimmed.
            var closedBy = string.IsNullOrWhiteSpace(username) ? "mozo" : username.Trim();
            var (success, error) = await CloseOrderAsync(
                order.Id,
                paymentMethod,
                closedBy,
                subtotal,
                taxAmount,
                taxPercentage,
                total,
                cashReceived,
                cashChange);

            if (!success)
                return (false, error ?? "No se pudo cobrar.", null);

            // The audit entry is written after the close has committed. LogAuditAsync swallows
            // insert failures, so a failed audit does not turn a completed payment into an error.
            // The total is formatted with N0, with no decimals and the current culture's group
            // separator.
            await LogAuditAsync(
                closedBy,
                role,
                "PAY_TABLE_ORDER",
                "Order",
                order.Id,
                $"Mesa #{tableId} · {PaymentMethods.GetLabel(paymentMethod)} · ${total:N0} cobrado por {closedBy}.");

            return (true, null, new PayTableOrderResult
            {
                OrderId = order.Id,
                TableId = tableId,
                Subtotal = subtotal,
                Total = total,
                PaymentMethod = paymentMethod,
                ClosedByUser = closedBy,
                CashChange = cashChange
            });
        }

        /// <summary>
        /// If several sessions are open, the one opened most recently is returned.
        /// </summary>
        public async Task<CashRegisterSession?> GetOpenCashRegisterSessionAsync()
        {
            await EnsureInitializedAsync();
            return await _connection.Table<CashRegisterSession>()
                .Where(s => s.Status == CashRegisterStatuses.Open)
                .OrderByDescending(s => s.OpenedAt)
                .FirstOrDefaultAsync();
        }

        public async Task<long?> GetOpenCashRegisterSessionIdAsync()
        {
            return (await GetOpenCashRegisterSessionAsync())?.Id;
        }

        /// <summary>
        /// Summarizes the movements that are still unsettled. With no open session, every unsettled
        /// movement counts, whatever session it belongs to.
        /// </summary>
        public async Task<CashRegisterSummary> GetCashRegisterSummaryAsync()
        {
            await EnsureInitializedAsync();

            var openSession = await GetOpenCashRegisterSessionAsync();
            var pendingMovements = await GetPendingCashMovementsAsync(openSession?.Id);
            var totals = BuildCashTotals(pendingMovements);

            return new CashRegisterSummary
            {
                OpenSession = openSession is null
                    ? null
                    : new CashRegisterSessionInfo
                    {
                        Id = openSession.Id,
                        OpenedAt = openSession.OpenedAt,
                        OpenedByUser = openSession.OpenedByUser,
                        Status = openSession.Status
                    },
                PendingTotals = totals,
                HasPendingMovements = pendingMovements.Length > 0
            };
        }

        public async Task<CashDayTotals> GetCashDayTotalsAsync(DateTime? day = null)
        {
            // Returns the same pending totals that the summary computes.
            return (await GetCashRegisterSummaryAsync()).PendingTotals;
        }

        /// <summary>
        /// Loads every movement, newest first, and filters in memory to those not yet settled by a
        /// close. While a session is open, movements tied to another session are excluded and
        /// movements with no session are kept; this is the same set CloseCashRegisterAsync settles.
        /// </summary>
        private async Task<CashMovement[]> GetPendingCashMovementsAsync(long? openSessionId)
        {
            await EnsureInitializedAsync();

            var pending = (await _connection.Table<CashMovement>()
                .OrderByDescending(m => m.CreatedAt)
                .ToArrayAsync())
                .Where(m => m.SettledInCloseId == null)
                .ToArray();

            if (openSessionId is null)
                return pending;

            return pending
                .Where(m => m.CashRegisterSessionId == null
                    || m.CashRegisterSessionId == openSessionId)
                .ToArray();
        }

        /// <summary>
        /// Sales are the movements in the Sale category. TotalSales adds only their income entries,
        /// while the per-payment totals add every sale movement with that payment code. Manual
        /// amounts are stored as positive numbers, and their sign comes from their category in the
        /// expected-cash formula.
        /// </summary>
        private static CashDayTotals BuildCashTotals(CashMovement[] movements)
        {
            var sales = movements.Where(m => m.Category == CashMovementCategories.Sale).ToArray();
            var totals = new CashDayTotals
            {
                SalesCount = sales.Length,
                TotalSales = sales.Where(m => m.MovementType == CashMovementTypes.Income).Sum(m => m.Amount),
                CashTotal = SumByPayment(sales, "EFECTIVO"),
                TransferTotal = SumByPayment(sales, "TRANSFERENCIA"),
                CardTotal = SumByPayment(sales, "TARJETA"),
                OtherTotal = SumByPayment(sales, "OTRO"),
                ManualIncome = movements.Where(m => m.Category == CashMovementCategories.ManualIncome).Sum(m => m.Amount),
                ManualExpense = movements.Where(m => m.Category == CashMovementCategories.ManualExpense).Sum(m => m.Amount),
                Withdrawals = movements.Where(m => m.Category == CashMovementCategories.Withdrawal).Sum(m => m.Amount),
                Movements = movements
            };

            // Only the EFECTIVO sales total enters expected cash. Example: cash sales 10000,
            // manual income 500, manual expense 1200 and withdrawals 3000 give 6300; card,
            // transfer and other sales are reported but not counted.
            totals.ExpectedCash = totals.CashTotal + totals.ManualIncome - totals.ManualExpense - totals.Withdrawals;
            return totals;
        }

        /// <summary>
        /// Only one session may be open at a time; a second attempt returns an error naming the
        /// open session and its start time. After the insert assigns the session id, unsettled
        /// movements without a session are attached to it, and the opening is audited.
        /// </summary>
        public async Task<(bool Success, string? Error)> OpenCashRegisterSessionAsync(
            string username,
            string role,
            int? branchId = null)
        {
            await EnsureInitializedAsync();

            var existing = await GetOpenCashRegisterSessionAsync();
            if (existing is not null)
                return (false, $"Ya existe la caja #{existing.Id} abierta desde {existing.OpenedAt:dd/MM/yyyy HH:mm}.");

            var now = DateTime.Now;
            var session = new CashRegisterSession
            {
                OpenedAt = now,
                OpenedByUser = username,
                Status = CashRegisterStatuses.Open,
                BranchId = branchId
            };

            try
            {
                await _connection.InsertAsync(session);
                await AssignOrphanMovementsToSessionAsync(session.Id);
                await LogAuditAsync(username, role, "OPEN_CASH_REGISTER", "CashRegisterSession", session.Id,
                    $"Caja #{session.Id} abierta.");
            }
            catch
            {
                return (false, "No se pudo abrir la caja.");
            }

            return (true, null);
        }

        /// <summary>
        /// Loads every movement, keeps the ones that are both unsettled and without a session, and
        /// updates them one row at a time.
        /// </summary>
        private async Task AssignOrphanMovementsToSessionAsync(long sessionId)
        {
            var pending = (await _connection.Table<CashMovement>().ToListAsync())
                .Where(m => m.SettledInCloseId == null && m.CashRegisterSessionId == null)
                .ToList();

            foreach (var movement in pending)
            {
                movement.CashRegisterSessionId = sessionId;
                await _connection.UpdateAsync(movement);
            }
        }

        /// <summary>
        /// Close data and the branch link for sessions, added with the same ignore-if-present
        /// pattern.
        /// </summary>
        private async Task EnsureCashRegisterSessionColumnsAsync()
        {
            var columns = new[]
            {
                ("ClosedAt", "TEXT"),
                ("ClosedByUser", "TEXT"),
                ("CloseRecordId", "INTEGER"),
                ("BranchId", "INTEGER")
            };

            foreach (var (name, type) in columns)
            {
                try
                {
                    await _connection.ExecuteAsync(
                        $"ALTER TABLE CashRegisterSession ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }
        }

        /// <summary>
        /// Totals stored on each close record, added with the same pattern.
        /// </summary>
        private async Task EnsureCashRegisterCloseColumnsAsync()
        {
            var columns = new[]
            {
                ("SalesCount", "INTEGER"),
                ("TotalSales", "REAL"),
                ("TotalCash", "REAL"),
                ("TotalTransfer", "REAL"),
                ("TotalCard", "REAL"),
                ("TotalOther", "REAL"),
                ("ManualIncome", "REAL"),
                ("ManualExpense", "REAL"),
                ("Withdrawals", "REAL"),
                ("ExpectedCash", "REAL"),
                ("CountedCash", "REAL"),
                ("CashDifference", "REAL"),
                ("BranchId", "INTEGER")
            };

            foreach (var (name, type) in columns)
            {
                try
                {
                    await _connection.ExecuteAsync(
                        $"ALTER TABLE CashRegisterClose ADD COLUMN {name} {type}");
                }
                catch
                {
                    // La columna ya existe
                }
            }
        }

        /// <summary>
        /// The amount must be positive, and this is checked before any database work. Direction
        /// comes from movementType and category, which are stored as given. The movement joins the
        /// open session, or stays without a session until one opens or a close settles it.
        /// </summary>
        public async Task<(bool Success, string? Error)> AddManualCashMovementAsync(
            string movementType,
            string category,
            string? concept,
            decimal amount,
            string paymentMethod,
            string username)
        {
            if (amount <= 0)
                return (false, "El importe debe ser mayor a cero.");

            await EnsureInitializedAsync();

            var now = DateTime.Now;
            var openSessionId = await GetOpenCashRegisterSessionIdAsync();

            try
            {
                await _connection.InsertAsync(new CashMovement
                {
                    CreatedAt = now,
                    BusinessDate = now.Date,
                    MovementType = movementType,
                    Category = category,
                    Concept = concept,
                    Amount = amount,
                    PaymentMethod = paymentMethod,
                    Username = username,
                    CashRegisterSessionId = openSessionId
                });
            }
            catch
            {
                return (false, "No se pudo registrar el movimiento.");
            }

            return (true, null);
        }

        public async Task<(bool Success, string? Error)> CloseCashRegisterAsync(
            string username,
            string role,
            decimal? countedCash)
        {
            await EnsureInitializedAsync();

            var openSession = await GetOpenCashRegisterSessionAsync();
            // A close needs an open session and at least one pending movement; otherwise an error
            // is returned and nothing is written.
            if (openSession is null)
                return (false, "No hay una caja abierta. Abrí un período de caja antes de cerrar.");

            var pendingMovements = await GetPendingCashMovementsAsync(openSession.Id);
            if (pendingMovements.Length == 0)
                return (false, "No hay movimientos pendientes para cerrar en este período.");

            // Totals come from the same pending set that is then settled, so the close record's
            // sums and MovementCount match its movements.
            var totals = BuildCashTotals(pendingMovements);
            var now = DateTime.Now;

            // CashDifference is counted cash minus expected cash: an expected 6300 against 6000
            // counted gives -300. With no count, CountedCash stays null and the difference is
            // stored as 0.
            var close = new CashRegisterClose
            {
                BusinessDate = now.Date,
                ClosedAt = now,
                ClosedByUser = username,
                CashRegisterSessionId = openSession.Id,
                PeriodStartedAt = openSession.OpenedAt,
                BranchId = openSession.BranchId,
                MovementCount = pendingMovements.Length,
                SalesCount = totals.SalesCount,
                TotalSales = totals.TotalSales,
                TotalCash = totals.CashTotal,
                TotalTransfer = totals.TransferTotal,
                TotalCard = totals.CardTotal,
                TotalOther = totals.OtherTotal,
                ManualIncome = totals.ManualIncome,
                ManualExpense = totals.ManualExpense,
                Withdrawals = totals.Withdrawals,
                ExpectedCash = totals.ExpectedCash,
                CountedCash = countedCash,
                CashDifference = countedCash.HasValue
                    ? countedCash.Value - totals.ExpectedCash
                    : 0
            };

            try
            {
                await _connection.RunInTransactionAsync(conn =>
                {
                    // The close is inserted first so that its generated id can fill each
                    // movement's SettledInCloseId and the session's CloseRecordId. The session is
                    // closed inside the same transaction, so all of these writes commit together
                    // or none of them do.
                    conn.Insert(close);

                    foreach (var movement in pendingMovements)
                    {
                        movement.SettledInCloseId = close.Id;
                        // Movements that had no session are attached to the session being closed.
                        if (movement.CashRegisterSessionId == null)
                            movement.CashRegisterSessionId = openSession.Id;
                        conn.Update(movement);
                    }

                    openSession.Status = CashRegisterStatuses.Closed;
                    openSession.ClosedAt = now;
                    openSession.ClosedByUser = username;
                    openSession.CloseRecordId = close.Id;
                    conn.Update(openSession);
                });

                // The audit entry is written only after the transaction has committed.
                await LogAuditAsync(username, role, "CLOSE_CASH_REGISTER", "CashRegisterClose", close.Id,
                    $"Caja #{openSession.Id} cerrada. {pendingMovements.Length} movimiento(s) liquidado(s).");
            }
            catch
            {
                return (false, "No se pudo registrar el cierre de caja.");
            }

            return (true, null);
        }

        public async Task<PagedResult<CashRegisterClose>> GetCashRegisterClosesPagedAsync(int page, int pageSize)
        {
            await EnsureInitializedAsync();

            // A page below 1 becomes 1, and the page size is clamped to 1 through 50; page 3 with
            // size 20 skips the 40 newest closes. TotalCount counts every close, not just the
            // current page.
            page = Math.Max(1, page);
            pageSize = Math.Clamp(pageSize, 1, 50);
            var total = await _connection.Table<CashRegisterClose>().CountAsync();
            var items = await _connection.Table<CashRegisterClose>()
                .OrderByDescending(c => c.ClosedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToArrayAsync();

            return new PagedResult<CashRegisterClose>
            {
                Items = items,
                TotalCount = total,
                Page = page,
                PageSize = pageSize
            };
        }

        public async Task<CashRegisterClose?> GetCashRegisterCloseByIdAsync(long closeId)
        {
            await EnsureInitializedAsync();
            return await _connection.FindAsync<CashRegisterClose>(closeId);
        }

        public async Task<CashMovement[]> GetCashMovementsByCloseIdAsync(long closeId)
        {
            await EnsureInitializedAsync();
            // Returns the movements settled by one close, oldest first.
            return await _connection.Table<CashMovement>()
                .Where(m => m.SettledInCloseId == closeId)
                .OrderBy(m => m.CreatedAt)
                .ToArrayAsync();
        }

        /// <summary>
        /// Writes one audit row and swallows any insert failure. An exception from
        /// EnsureInitializedAsync still propagates, because that call sits outside the try.
        /// </summary>
        public async Task LogAuditAsync(
            string? username,
            string? role,
            string action,
            string? entityType = null,
            long? entityId = null,
            string? details = null)
        {
            await EnsureInitializedAsync();

            try
            {
                await _connection.InsertAsync(new PosAuditLog
                {
                    CreatedAt = DateTime.Now,
                    Username = username,
                    Role = role,
                    Action = action,
                    EntityType = entityType,
                    EntityId = entityId,
                    Details = details
                });
            }
            catch
            {
                // La auditoría no debe bloquear la operación principal
            }
        }

        /// <summary>
        /// Builds the income movement for a sale in the Sale category, using the order's
        /// TotalAmountPaid and payment mode. The concept is "Venta Mesa 05" for table 5 (always two
        /// digits) or "Venta Mostrador" when there is no table. Callers invoke it after the order
        /// is inserted or updated, so order.Id is already set.
        /// </summary>
        private static CashMovement BuildSaleCashMovement(
            Order order,
            string username,
            DateTime now,
            long? cashRegisterSessionId)
        {
            return new CashMovement
            {
                CreatedAt = now,
                BusinessDate = now.Date,
                MovementType = CashMovementTypes.Income,
                Category = CashMovementCategories.Sale,
                Concept = order.TableId is not null
                    ? $"Venta Mesa {order.TableId:00}"
                    : "Venta Mostrador",
                Amount = order.TotalAmountPaid,
                PaymentMethod = order.PaymentMode,
                Username = username,
                OrderId = order.Id,
                TableId = order.TableId,
                CashRegisterSessionId = cashRegisterSessionId
            };
        }

        private static decimal SumByPayment(IEnumerable<CashMovement> sales, string paymentMethod)
        {
            // The payment code must match exactly, including case.
            return sales
                .Where(s => s.PaymentMethod == paymentMethod)
                .Sum(s => s.Amount);
        }

        public async Task<Order[]> GetOrdersAsync()
        {
            await EnsureInitializedAsync();
            // Returns orders of every status, newest OrderDate first.
            return await _connection.Table<Order>()
                .OrderByDescending(o => o.OrderDate)
                .ToArrayAsync();
        }

        public async Task<PagedResult<Order>> GetOrdersPagedAsync(int page, int pageSize)
        {
            await EnsureInitializedAsync();

            page = Math.Max(1, page);
            // Only closed orders are counted and paged, with a page size of at most 100, so open
            // table orders never appear here.
            pageSize = Math.Clamp(pageSize, 1, 100);
            var total = await _connection.Table<Order>()
                .Where(o => o.Status == OrderStatuses.Closed)
                .CountAsync();
            var items = await _connection.Table<Order>()
                .Where(o => o.Status == OrderStatuses.Closed)
                .OrderByDescending(o => o.OrderDate)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToArrayAsync();

            return new PagedResult<Order>
            {
                Items = items,
                TotalCount = total,
                Page = page,
                PageSize = pageSize
            };
        }

        public async Task<OrderItem[]> GetOrderItemsAsync(long orderId)
        {
            await EnsureInitializedAsync();
            return await _connection.Table<OrderItem>()
                .Where(i => i.OrderId == orderId)
                .ToArrayAsync();
        }

        public async Task<MenuItem[]> GetAllMenuItemsAsync()
        {
            await EnsureInitializedAsync();
            return await _connection.Table<MenuItem>()
                .OrderBy(m => m.Name)
                .ToArrayAsync();
        }

        public Task<PagedResult<MenuItem>> GetMenuItemsPagedAsync(int page, int pageSize)
        {
            // Same paging with no search text and no category filter.
            return GetMenuItemsFilteredPagedAsync(page, pageSize, null, null);
        }

        public async Task<PagedResult<MenuItem>> GetMenuItemsFilteredPagedAsync(
            int page,
            int pageSize,
            string? searchText,
            int? categoryId)
        {
            // Loads the whole catalog sorted by name and filters it in memory, first by category
            // mapping and then by the trimmed search text. The search is a case-insensitive
            // substring match on name, barcode, brand, SkuLabel and the id as text, so "12" also
            // matches ids 112 and 120. TotalCount is the filtered count before paging.
            await EnsureInitializedAsync();

            page = Math.Max(1, page);
            pageSize = Math.Clamp(pageSize, 1, 100);

            IEnumerable<MenuItem> query = await _connection.Table<MenuItem>()
                .OrderBy(m => m.Name)
                .ToArrayAsync();

            // A null, zero or negative id means no category filter. Only mapped items pass; an
            // item linked to the category only through its Subcategory text is not matched.
            if (categoryId is > 0)
            {
                var mappings = await _connection.Table<MenuItemCategoryMapping>()
                    .Where(m => m.MenuCategoryId == categoryId.Value)
                    .ToArrayAsync();

                var itemIds = mappings.Select(m => m.MenuItemId).ToHashSet();
                query = query.Where(i => itemIds.Contains(i.Id));
            }

            var search = (searchText ?? string.Empty).Trim();
            if (search.Length > 0)
            {
                query = query.Where(i =>
                    ContainsIgnoreCase(i.Name, search) ||
                    ContainsIgnoreCase(i.Barcode, search) ||
                    ContainsIgnoreCase(i.Brand, search) ||
                    i.Id.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    ContainsIgnoreCase(i.SkuLabel, search));
            }

            var filtered = query.ToArray();
            var total = filtered.Length;
            var items = filtered
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToArray();

            return new PagedResult<MenuItem>
            {
                Items = items,
                TotalCount = total,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Null or blank values never match.
        /// </summary>
        private static bool ContainsIgnoreCase(string? value, string query)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<int?> GetCategoryIdForMenuItemAsync(int menuItemId)
        {
            await EnsureInitializedAsync();

            // Returns the first mapping's category when several exist, or null when the item has
            // no mapping.
            var mapping = await _connection.Table<MenuItemCategoryMapping>()
                .Where(m => m.MenuItemId == menuItemId)
                .FirstOrDefaultAsync();

            return mapping?.MenuCategoryId;
        }

        /// <summary>
        /// Returns null on success or a Spanish error message. A name and a positive category id
        /// are required.
        /// </summary>
        public async Task<string?> SaveMenuItemAsync(MenuItem item, int categoryId)
        {
            await EnsureInitializedAsync();

            if (string.IsNullOrWhiteSpace(item.Name))
                return "El nombre es obligatorio.";

            if (categoryId <= 0)
                return "Seleccioná una categoría.";

            var rows = 0;
            // Id 0 means a new product. InsertAsync sets item.Id, and the mapping is inserted
            // next. If the mapping insert returns 0 rows, the product is deleted again so that no
            // unmapped product is left behind.
            if (item.Id == 0)
            {
                rows = await _connection.InsertAsync(item);
                if (rows == 0)
                    return "No se pudo crear el producto.";

                var mapping = new MenuItemCategoryMapping
                {
                    MenuItemId = item.Id,
                    MenuCategoryId = categoryId
                };
                rows = await _connection.InsertAsync(mapping);
                if (rows == 0)
                {
                    await _connection.DeleteAsync(item);
                    return "No se pudo asignar la categoría.";
                }
            }
            else
            {
                // The editor sends only the fields it shows; the stored row keeps the others
                // (barcode, image, brand, subcategory).
                var stored = await _connection.FindAsync<MenuItem>(item.Id);
                // The tuple assignment copies the four editable fields onto the stored row, then
                // points item at that stored row, so the update below saves the stored values with
                // the new name, description, icon and price. If no row is found, the incoming item
                // is updated as it is; that affects no rows, so the method returns the error.
                if (stored != null)
                    (stored.Name, stored.Description, stored.Icon, stored.Price, item) = (item.Name, item.Description, item.Icon, item.Price, stored);
                rows = await _connection.UpdateAsync(item);
                if (rows == 0)
                    return "No se pudo actualizar el producto.";

                // Only the first mapping found is kept in step: it is created if missing, or moved
                // to the new category; other mappings for the same item are left as they are.
                var mapping = await _connection.Table<MenuItemCategoryMapping>()
                    .Where(m => m.MenuItemId == item.Id)
                    .FirstOrDefaultAsync();

                if (mapping is null)
                {
                    await _connection.InsertAsync(new MenuItemCategoryMapping
                    {
                        MenuItemId = item.Id,
                        MenuCategoryId = categoryId
                    });
                }
                else if (mapping.MenuCategoryId != categoryId)
                {
                    mapping.MenuCategoryId = categoryId;
                    await _connection.UpdateAsync(mapping);
                }
            }

            return null;
        }

        public async Task<string?> DeleteMenuItemAsync(int menuItemId)
        {
            await EnsureInitializedAsync();

            // Returns an error for an unknown id. Otherwise the item's mappings are deleted one at
            // a time, and then the item itself.
            var item = await _connection.Table<MenuItem>()
                .Where(m => m.Id == menuItemId)
                .FirstOrDefaultAsync();

            if (item is null)
                return "Producto no encontrado.";

            var mappings = await _connection.Table<MenuItemCategoryMapping>()
                .Where(m => m.MenuItemId == menuItemId)
                .ToListAsync();

            foreach (var mapping in mappings)
                await _connection.DeleteAsync(mapping);

            await _connection.DeleteAsync(item);
            return null;
        }

        public async Task<string?> SaveCategoryAsync(MenuCategory category)
        {
            await EnsureInitializedAsync();

            if (string.IsNullOrWhiteSpace(category.Name))
                return "El nombre es obligatorio.";

            // The name and icon are trimmed, and a blank icon becomes meal.png. Id 0 means insert;
            // any other id is an update, and an update that matches no row returns an error.
            category.Name = category.Name.Trim();
            category.Icon = string.IsNullOrWhiteSpace(category.Icon)
                ? "meal.png"
                : category.Icon.Trim();

            if (category.Id == 0)
            {
                if (await _connection.InsertAsync(category) == 0)
                    return "No se pudo crear la categoría.";
            }
            else if (await _connection.UpdateAsync(category) == 0)
            {
                return "No se pudo actualizar la categoría.";
            }

            return null;
        }

        public async Task<string?> DeleteCategoryAsync(int categoryId)
        {
            await EnsureInitializedAsync();

            var category = await _connection.Table<MenuCategory>()
                .Where(c => c.Id == categoryId)
                .FirstOrDefaultAsync();

            if (category is null)
                return "Categoría no encontrada.";

            // Deletion is refused while any mapping references the category; products linked to it
            // only by Subcategory text do not block it.
            var productMappings = await _connection.Table<MenuItemCategoryMapping>()
                .Where(m => m.MenuCategoryId == categoryId)
                .ToListAsync();

            if (productMappings.Count > 0)
                return "No se puede eliminar: hay productos asignados a esta categoría.";

            await _connection.DeleteAsync(category);
            return null;
        }

        public async ValueTask DisposeAsync()
        {
            if (_connection != null)
            {
                // Closes the shared connection that every method of this class uses.
                await _connection.CloseAsync();
            }
        }
    }
}
