/*
 * Tests that drive the admin pages for products, categories, branches and employees through
 * TestApp. Each test signs in, navigates by Shell route, waits for the view model to finish its
 * asynchronous load, taps buttons by their text and then checks the view model, the logged toasts
 * and dialogs, the local DataBaseService or the cloud stub's lists in app.Cloud.Data.
 * Confirmations are answered ahead of the tap with app.Answer. Each test disposes its app with
 * await using. The last test checks that a waiter who reaches an admin route is sent back to
 * MainPage.
 */
using RestaurantPosMAUI.Data;
using RestaurantPosMAUI.Pages;
using RestaurantPosMAUI.ViewModels;
using static RestaurantPosMAUI.Tests.TestApp;

namespace RestaurantPosMAUI.Tests;

public class AdminPagesTests
{
    /// <summary>The list's row for an item, as the list would realise it.</summary>
    private static View Row(Element page, object item) => TestApp.Row(Find<CollectionView>(page), item);

    /// <summary>
    /// Signs in as an admin unless another role is passed; the caller owns the returned app and
    /// must dispose it.
    /// </summary>
    private static async Task<TestApp> SignedInAsync(string role = "ADMIN")
    {
        var app = await TestApp.StartAsync();
        await app.SignInAsync(role);
        return app;
    }

    /// <summary>
    /// Waits on the caller's predicate because the page loads asynchronously after navigation, then
    /// opens the flyout with the ☰ button and checks that it shows.
    /// </summary>
    private static async Task<(TestApp App, TPage Page, TViewModel Vm)> OpenAsync<TPage, TViewModel>(string route, Func<TViewModel, bool> loaded)
        where TPage : Page
    {
        var app = await SignedInAsync();
        var page = await app.GoToAsync<TPage>(route);
        var vm = (TViewModel)page.BindingContext;
        await app.WaitUntilAsync(() => loaded(vm));
        await app.TapAsync(page, "☰");
        Assert.True(app.Shell!.FlyoutIsPresented);
        return (app, page, vm);
    }

    [Fact]
    public async Task Products_filter_page_create_edit_and_delete()
    {
        // The seed data has 12 products; the check below expects 9 on the first page and the other
        // 3 on page 2, which gives 2 pages.
        var (app, page, vm) = await OpenAsync<ManageMenuItemPage, ManageMenuItemViewModel>("//ManageMenuItems", v => v.TotalCount == 12 && !v.IsLoading);
        await using var _ = app;
        var db = app.Get<DataBaseService>();
        Assert.Equal(("Página 1 de 2 (12)", 9), (vm.PageInfo, vm.MenuItems.Count));
        await app.TapAsync(page, ">");
        Assert.Equal(("Página 2 de 2 (12)", 3), (vm.PageInfo, vm.MenuItems.Count));
        // On the last page the next-page button is disabled.
        Assert.False(Find<Button>(page, b => b.Text == ">").IsEnabled);

        var filterPicker = Find<Picker>(page);
        Assert.Equal(new[] { "Todas las categorías", "Bebidas", "Plato principal", "Postres", "Comida rápida" }, filterPicker.Items);
        // Index 3 is "Postres" because index 0 is the catch-all entry; the seed data has 3
        // desserts.
        filterPicker.SelectedIndex = 3;
        await app.WaitUntilAsync(() => vm.TotalCount == 3 && !vm.IsLoading);
        // The upper-case "FLAN" still finds "Flan con dulce de leche", so the search ignores case
        // and narrows the category filter. The page is back to 1 afterwards.
        vm.FilterSearchText = "FLAN";
        await app.WaitUntilAsync(() => vm.TotalCount == 1 && !vm.IsLoading);
        Assert.Equal(("Flan con dulce de leche", 1), (vm.MenuItems[0].Name, vm.CurrentPage));
        // Clear drops both the category and the text filter, so all 12 products are back.
        await app.TapAsync(page, "Clear");
        Assert.Equal(12, vm.TotalCount);
        // Quick typing starts a load per keystroke; the list shows the last one's results, once.
        foreach (var typed in new[] { "a", "ag", "agua" })
            vm.FilterSearchText = typed;
        // Waiting only for loading to end is enough, because the assertion that follows fails if
        // an earlier keystroke's results were left or added to the list.
        await app.WaitUntilAsync(() => !vm.IsLoading);
        Assert.Equal(["Agua mineral sin gas"], vm.MenuItems.Select(i => i.Name));
        await app.TapAsync(page, "Clear");

        await app.TapAsync(page, "New item");
        vm.EditName = " Licuado ";
        // "doce" is not a number: the save must raise an alert and write nothing, so the product
        // count stays at 12.
        vm.EditPriceText = "doce";
        vm.SelectedCategory = vm.Categories.Single(c => c.Name == "Bebidas");
        await app.TapAsync(page, "Save");
        Assert.StartsWith("[alert] Precio inválido", app.Dialogs[^1]);
        Assert.Equal(12, (await db.GetAllMenuItemsAsync()).Length);
        // A decimal comma is accepted: "2500,50" is stored as 2500.50. The padded name " Licuado "
        // is stored trimmed.
        vm.EditPriceText = "2500,50";
        await app.TapAsync(page, "Save");
        // After a good save the editor closes (IsEditing false) and the total rises to 13.
        Assert.Equal(("Producto guardado", 13, false), (app.Toasts[^1], vm.TotalCount, vm.IsEditing));
        var created = (await db.GetAllMenuItemsAsync()).Single(m => m.Name == "Licuado");
        Assert.Equal(2500.50m, created.Price);
        // The home page shows the new product under "Todos" and in its search, with no restart.
        var home = app.Get<HomeViewModel>();
        // The search is set before the home page is shown, so its reload must already include the
        // new product.
        home.SearchText = "Licuado";
        await app.GoToAsync<MainPage>("//MainPage");
        await app.WaitUntilAsync(() => home.MenuItems.Any(i => i.Id == created.Id) && home.SelectedCategory!.Name == "Todos");
        await app.GoToAsync<ManageMenuItemPage>("//ManageMenuItems");

        await app.TapAsync(Row(page, created), "Editar");
        Assert.Equal(("Editar producto", "Licuado", "Bebidas"), (vm.EditorTitle, vm.EditName, vm.SelectedCategory!.Name));
        // The editor's category picker is the last picker on the page; the first one is the list
        // filter.
        var categoryPicker = page.GetVisualTreeDescendants().OfType<Picker>().Last();
        Assert.Equal("Bebidas", categoryPicker.Items[categoryPicker.SelectedIndex]);
        vm.EditName = "Licuado de banana";
        vm.SelectedCategory = vm.Categories.Single(c => c.Name == "Postres");
        await app.TapAsync(page, "Save");
        Assert.Equal("Licuado de banana", (await db.GetAllMenuItemsAsync()).Single(m => m.Id == created.Id).Name);
        Assert.Equal(vm.Categories.Single(c => c.Name == "Postres").Id, await db.GetCategoryIdForMenuItemAsync(created.Id));

        // Editing a seeded product keeps what the editor doesn't show, so its barcode still sells it.
        var scanned = (await db.GetAllMenuItemsAsync()).First(m => m.Barcode != null);
        await app.TapAsync(Row(page, scanned), "Editar");
        vm.EditPriceText = "999";
        await app.TapAsync(page, "Save");
        var stored = (await db.GetAllMenuItemsAsync()).Single(m => m.Id == scanned.Id);
        Assert.Equal((999m, scanned.Barcode, scanned.Subcategory), (stored.Price, stored.Barcode, stored.Subcategory));

        // A declined confirmation must leave the product in place, so the count stays at 13.
        app.Answer(false);
        await app.TapAsync(Row(page, created), "Borrar");
        Assert.Equal(13, (await db.GetAllMenuItemsAsync()).Length);
        app.Answer(true);
        await app.TapAsync(Row(page, created), "Borrar");
        Assert.Equal(("Producto eliminado", 12), (app.Toasts[^1], (await db.GetAllMenuItemsAsync()).Length));
        Assert.Contains("¿Eliminar \"Licuado\"?", app.Dialogs[^1]);

        // The back button on this page leads to MainPage.
        Assert.True(page.SendBackButtonPressed());
        await app.WaitUntilAsync(() => app.Shell!.CurrentPage is MainPage);
    }

    [Fact]
    public async Task Categories_create_edit_and_delete_only_without_products()
    {
        // A new account is seeded with 4 categories.
        var (app, page, vm) = await OpenAsync<ManageCategoryPage, ManageCategoryViewModel>("//ManageCategories", v => v.Categories.Count == 4 && !v.IsLoading);
        await using var _ = app;
        var db = app.Get<DataBaseService>();
        Assert.Equal(new[] { "Bebidas", "Plato principal", "Postres", "Comida rápida" }, vm.Categories.Select(c => c.Name));

        await app.TapAsync(page, "Nueva");
        vm.EditName = "  Tragos ";
        // A blank icon falls back to "meal.png", and the padded name is stored trimmed as
        // "Tragos".
        vm.EditIcon = " ";
        await app.TapAsync(page, "Guardar");
        Assert.Equal("Categoría guardada", app.Toasts[^1]);
        var created = vm.Categories.Single(c => c.Name == "Tragos");
        Assert.Equal("meal.png", created.Icon);

        await app.TapAsync(Row(page, created), "Editar");
        Assert.Equal(("Editar categoría", "Tragos"), (vm.EditorTitle, vm.EditName));
        vm.EditName = "Tragos de autor";
        await app.TapAsync(page, "Guardar");
        Assert.Equal("Tragos de autor", (await db.GetMenuCategoriesAsync()).Single(c => c.Id == created.Id).Name);

        // Even after a confirmed answer, a category that still has products is refused with an
        // error alert. The count stays at 5: the 4 seeded ones plus "Tragos".
        app.Answer(true);
        await app.TapAsync(Row(page, vm.Categories[0]), "Eliminar");
        Assert.Equal("[alert] Error: No se puede eliminar: hay productos asignados a esta categoría. [/Ok]", app.Dialogs[^1]);
        Assert.Equal(5, (await db.GetMenuCategoriesAsync()).Length);
        app.Answer(true);
        // The new category has no products, so deleting it succeeds.
        await app.TapAsync(Row(page, vm.Categories.Single(c => c.Id == created.Id)), "Eliminar");
        Assert.Equal(("Categoría eliminada", 4), (app.Toasts[^1], vm.Categories.Count));
        Assert.DoesNotContain(await db.GetMenuCategoriesAsync(), c => c.Id == created.Id);
    }

    [Fact]
    public async Task Branches_create_checked_edit_deactivate_and_reactivate_except_the_main_one()
    {
        // A new account starts with one branch, "Casa central", which is main and active.
        var (app, page, vm) = await OpenAsync<ManageBranchesPage, ManageBranchesViewModel>("//ManageBranches", v => v.Branches.Count == 1 && !v.IsLoading);
        await using var _ = app;
        Assert.Equal(("Casa central", true, true), (vm.Branches[0].Name, vm.Branches[0].IsMain, vm.Branches[0].Active));

        await app.TapAsync(page, "Nueva");
        // Each pair fails one check: a one-letter name, then a padded one-letter address.
        foreach (var (name, address, alert) in new[] { ("N", "Av. Norte 100", "El nombre debe tener al menos 2 caracteres."), ("Norte", " a ", "La dirección es obligatoria.") })
        {
            (vm.EditName, vm.EditAddress) = (name, address);
            await app.TapAsync(page, "Guardar");
            Assert.Equal($"[alert] Validación: {alert} [/Ok]", app.Dialogs[^1]);
        }
        // Failed validation adds no branch.
        Assert.Single(vm.Branches);
        (vm.EditName, vm.EditAddress, vm.EditPhone) = ("Sucursal Norte", "Av. Norte 100", "555-1234");
        await app.TapAsync(page, "Guardar");
        Assert.Equal("Sucursal creada.", app.Toasts[^1]);
        var north = vm.Branches.Single(b => b.Name == "Sucursal Norte");
        // Summary joins address and phone with " · ", and the editor closes after saving.
        Assert.Equal(("Av. Norte 100 · 555-1234", false), (north.Summary, vm.IsEditing));

        await app.TapAsync(Row(page, north), "Editar");
        Assert.Equal(("Editar sucursal", true), (vm.EditorTitle, vm.CanToggleActive));
        vm.EditAddress = "Av. Norte 200";
        await app.TapAsync(page, "Guardar");
        Assert.Equal("Sucursal actualizada.", app.Toasts[^1]);
        // The edit reaches the cloud stub's branch list, not only the view model.
        var stored = app.Cloud.Data.Branches.Single(b => b.Name == "Sucursal Norte");
        Assert.Equal("Av. Norte 200", stored.Address);

        // Deactivating the main branch is refused with an alert.
        await app.TapAsync(Row(page, vm.Branches.Single(b => b.IsMain)), "Desactivar");
        Assert.StartsWith("[alert] No permitido: No podés desactivar la sucursal principal.", app.Dialogs[^1]);
        app.Answer(true);
        await app.TapAsync(Row(page, vm.Branches.Single(b => b.Id == stored.Id)), "Desactivar");
        // The stub's branch object itself turns inactive.
        Assert.Equal(("Sucursal desactivada.", false), (app.Toasts[^1], stored.Active));
        var row = Row(page, vm.Branches.Single(b => b.Id == stored.Id));
        // An inactive branch's row hides "Desactivar" and offers "Activar" instead.
        Assert.False(Find<Button>(row, b => b.Text == "Desactivar").IsVisible);
        app.Answer(true);
        await app.TapAsync(row, "Activar");
        Assert.Equal(("Sucursal activada.", true), (app.Toasts[^1], stored.Active));
        // The main branch stays active throughout.
        Assert.True(app.Cloud.Data.Branches.Single(b => b.IsMain).Active);
    }

    [Fact]
    public async Task Users_list_with_branch_create_checked_edit_deactivate_and_reactivate()
    {
        var (app, page, vm) = await OpenAsync<ManageUsersPage, ManageUsersViewModel>("//ManageUsers", v => v.Users.Count == 1 && !v.IsLoading);
        await using var _ = app;
        // Summary is "@username · branch name".
        Assert.Equal($"@{vm.Users[0].Username} · Casa central", vm.Users[0].Summary);

        await app.TapAsync(page, "Nuevo");
        var pickers = page.GetVisualTreeDescendants().OfType<Picker>().ToList();
        // The role picker offers only MOZO and CAJERO, not ADMIN. The branch picker lists the
        // single branch, and the editor defaults to MOZO and that branch.
        Assert.Equal(new[] { "MOZO", "CAJERO", "Casa central" }, pickers[0].Items.Concat(pickers[1].Items));
        Assert.Equal(("MOZO", "Casa central"), (vm.EditRole, vm.EditBranch!.Name));
        // Each row fails one check: a one-letter name, a username that is 2 letters once trimmed,
        // and a password under 8 characters.
        foreach (var (name, username, password, alert) in new[]
        {
            ("L", "lucia", "clave-segura", "El nombre debe tener al menos 2 caracteres."),
            ("Lucía Pérez", " Lu ", "clave-segura", "El usuario debe tener al menos 3 caracteres."),
            ("Lucía Pérez", "lucia", "corta", "La contraseña debe tener al menos 8 caracteres."),
        })
        {
            (vm.EditName, vm.EditUsername, vm.EditPassword) = (name, username, password);
            await app.TapAsync(page, "Guardar");
            Assert.Equal($"[alert] Validación: {alert} [/Ok]", app.Dialogs[^1]);
        }
        var branch = vm.EditBranch;
        // Clearing the branch must raise its own validation alert.
        vm.EditBranch = null;
        await app.TapAsync(page, "Guardar");
        Assert.Equal("[alert] Validación: Seleccioná una sucursal. [/Ok]", app.Dialogs[^1]);
        (vm.EditBranch, vm.EditUsername, vm.EditPassword) = (branch, " Lucia ", "clave-segura");
        // The role is set through the picker, so this relies on the picker's binding to update
        // EditRole.
        pickers[0].SelectedItem = "CAJERO";
        await app.TapAsync(page, "Guardar");
        Assert.Equal("Empleado creado.", app.Toasts[^1]);
        var stored = app.Cloud.Data.Users.Single(u => u.Username == "lucia");
        Assert.Equal(("Lucía Pérez", "CAJERO", "clave-segura", branch!.Id), (stored.Name, stored.Role, stored.Password, stored.BranchId));
        // RoleLabel shows the role as a word ("Cajero") rather than the stored code.
        Assert.Equal(("Cajero", "@lucia · Casa central"), (vm.Users.Single(u => u.Id == stored.Id).RoleLabel, vm.Users.Single(u => u.Id == stored.Id).Summary));

        await app.TapAsync(Row(page, vm.Users.Single(u => u.Id == stored.Id)), "Editar");
        // When editing, the username field is hidden and the active toggle is offered.
        Assert.Equal(("Editar empleado", false, true), (vm.EditorTitle, vm.ShowUsernameField, vm.CanToggleActive));
        (vm.EditName, vm.EditPassword) = ("Lucía P.", "corta");
        await app.TapAsync(page, "Guardar");
        // A password entered on edit is still held to the 8-character minimum.
        Assert.Equal("[alert] Validación: La contraseña debe tener al menos 8 caracteres. [/Ok]", app.Dialogs[^1]);
        vm.EditPassword = "otra-clave-1";
        await app.TapAsync(page, "Guardar");
        Assert.Equal(("Empleado actualizado.", "Lucía P.", "otra-clave-1"), (app.Toasts[^1], stored.Name, stored.Password));

        app.Answer(true);
        await app.TapAsync(Row(page, vm.Users.Single(u => u.Id == stored.Id)), "Desactivar");
        Assert.Equal(("Empleado desactivado.", false), (app.Toasts[^1], stored.Active));
        app.Answer(true);
        await app.TapAsync(Row(page, vm.Users.Single(u => u.Id == stored.Id)), "Activar");
        Assert.Equal(("Empleado activado.", true), (app.Toasts[^1], stored.Active));
    }

    [Fact]
    public async Task A_non_admin_who_reaches_an_admin_page_is_sent_to_the_home_page()
    {
        // Signs in as a waiter (MOZO), a non-admin role.
        await using var app = await SignedInAsync("MOZO");
        var shell = app.Shell!;
        // The menu hides these items from a non-admin; each page is reached as if its item were still shown.
        foreach (var (title, route) in new[] { ("Productos", "ManageMenuItems"), ("Categorías", "ManageCategories"), ("Sucursales", "ManageBranches"), ("Usuarios", "ManageUsers") })
        {
            var item = shell.Items.Single(i => i.Title == title);
            // The menu hides each admin item from this role.
            Assert.False(item.IsVisible);
            // Shows the item again so the route can be reached as if the menu still offered it.
            item.IsVisible = true;
            var appeared = false;
            // Records whether an admin page appeared, so the test proves the page opened and was
            // then left, not that navigation was blocked.
            void OnAppearing(object? sender, Page page) => appeared |= page.GetType().Name.StartsWith("Manage");
            app.App.PageAppearing += OnAppearing;
            await shell.GoToAsync("//" + route);
            await app.WaitUntilAsync(() => appeared && shell.CurrentPage is MainPage);
            // Unsubscribes before the next route so handlers do not pile up across iterations.
            app.App.PageAppearing -= OnAppearing;
            Assert.Equal("//MainPage", shell.CurrentState.Location.ToString());
        }
    }
}
