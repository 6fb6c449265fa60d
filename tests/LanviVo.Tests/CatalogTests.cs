/*
 * Covers the program catalog on the dashboard: localized loading, filtering, a cart kept per
 * device, checkout through the shop URL, and purchase updates pushed after payment. Most tests
 * open the dashboard through DashboardTests.OpenAsync, so the catalog is already loaded for the
 * first device. After PayAsync(1), programs 1 and 2 show as purchased. The last two tests call
 * ApiService and PurchaseService directly to check the layer the view model relies on.
 */
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Enums;
using LanviVo.Core.Services;
using LanviVo.Core.ViewModels;

namespace LanviVo.Tests;

public class CatalogTests
{
    /// <summary>
    /// Single throws when the id is missing or duplicated, so every lookup also asserts that the
    /// catalog holds exactly one entry per id.
    /// </summary>
    private static CatalogProgramItem Program(ProgramCatalogViewModel catalog, int id) => catalog.AllPrograms.Single(p => p.Id == id);

    [Fact]
    public async Task Catalog_LoadsForTheSelectedDeviceWithNamesInTheCurrentLanguage()
    {
        await using var app = await TestApp.StartAsync();
        await app.PayAsync(1);
        // The culture is switched before the dashboard opens, so the catalog loads with Hungarian
        // names, category and duration text.
        app.Get<ILocalizationService>().SetCulture("hu");
        var catalog = (await DashboardTests.OpenAsync(app)).ProgramCatalog;

        Assert.Equal("Esti nyugalom", Program(catalog, 1).Name);
        Assert.Equal("Relaxáció", Program(catalog, 1).Category);
        Assert.Equal("10 perc", Program(catalog, 1).DurationText);
        Assert.Equal([1, 2], catalog.AllPrograms.Where(p => p.IsPurchased).Select(p => p.Id));
        // The flattened list starts with a group header, so bindings see headers mixed in with
        // program items.
        Assert.IsType<CatalogGroupHeader>(catalog.FlatGroupedPrograms[0]);
    }

    [Fact]
    public async Task Filters_BySearchCategoryAndStatus()
    {
        await using var app = await TestApp.StartAsync();
        await app.PayAsync(1);
        var catalog = (await DashboardTests.OpenAsync(app)).ProgramCatalog;

        // The search narrows the list to programs 1 and 2. Clearing it back to empty before the
        // category check makes that check start from the full list.
        catalog.SearchText = "sleep";
        Assert.Equal([1, 2], catalog.FilteredPrograms.Select(p => p.Id));
        catalog.SearchText = "";

        catalog.SelectedCategory = "Energy";
        Assert.All(catalog.FilteredPrograms, p => Assert.Equal("Energy", p.Category));
        // The first category entry acts as the all-categories choice: selecting it brings back all
        // six programs.
        catalog.SelectedCategory = catalog.Categories[0];
        Assert.Equal(6, catalog.FilteredPrograms.Count);

        // The status filter can be set through its display label or through the enum, and both
        // routes are checked. Purchased gives 1 and 2, and Available gives the other four.
        catalog.SelectedStatusFilterLabel = "Purchased";
        Assert.Equal([1, 2], catalog.FilteredPrograms.Select(p => p.Id));
        catalog.SelectedStatusFilter = ProgramStatusFilter.Available;
        Assert.Equal([3, 4, 5, 6], catalog.FilteredPrograms.Select(p => p.Id));
    }

    [Fact]
    public async Task Cart_IsKeptPerDeviceAcrossADeviceSwitch()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await DashboardTests.OpenAsync(app);
        var catalog = dashboard.ProgramCatalog;
        // PurchaseCommand on an unpurchased program puts it in the cart, as CartItems and checkout
        // show later, rather than buying it at once.
        await catalog.PurchaseCommand.ExecuteAsync(Program(catalog, 3));

        dashboard.SelectedDevice = dashboard.Devices[1];
        // The wait includes CartCount == 0, so the assertion runs only after the second device's
        // catalog has loaded, not while the first device's cart is still showing.
        await TestApp.Eventually(() => catalog.AllPrograms.Count > 0 && !catalog.IsLoading && catalog.CartCount == 0);
        Assert.Empty(catalog.CartItems);

        dashboard.SelectedDevice = dashboard.Devices[0];
        // Switching back brings program 3 back into the first device's cart, so a device switch
        // keeps carts rather than clearing them.
        await TestApp.Eventually(() => catalog.AllPrograms.Any(p => p.Id == 3 && p.IsInCart));
        Assert.Equal(3, Assert.Single(catalog.CartItems).ProgramDbId);
    }

    [Fact]
    public async Task RemoveFromCart_AsksFirst()
    {
        await using var app = await TestApp.StartAsync();
        var catalog = (await DashboardTests.OpenAsync(app)).ProgramCatalog;
        await catalog.PurchaseCommand.ExecuteAsync(Program(catalog, 3));

        // The recorded alert answer decides the confirmation. Declining leaves the count at 1,
        // while accepting removes the item and brings back the add-to-cart button.
        app.Alerts.Answer = false;
        await catalog.RemoveFromCartCommand.ExecuteAsync(catalog.CartItems[0]);
        Assert.Equal(1, catalog.CartCount);

        app.Alerts.Answer = true;
        await catalog.RemoveFromCartCommand.ExecuteAsync(catalog.CartItems[0]);
        Assert.Equal(0, catalog.CartCount);
        Assert.True(Program(catalog, 3).ShowAddToCart);
    }

    [Fact]
    public async Task Checkout_OpensTheShopCartWithTheProductIdsAndTheDeviceSerial()
    {
        await using var app = await TestApp.StartAsync();
        var catalog = (await DashboardTests.OpenAsync(app)).ProgramCatalog;
        await catalog.PurchaseCommand.ExecuteAsync(Program(catalog, 3));
        await catalog.PurchaseCommand.ExecuteAsync(Program(catalog, 5));

        await catalog.CheckoutCommand.ExecuteAsync(null);

        // The URL joins the cart's product ids with commas and appends the selected device's
        // serial. The browser recorder also fetched the URL, and the success status shows the test
        // server accepted that cart.
        Assert.Equal(app.ServerUrl + "/cart/?add-to-cart=503,505&DeviceSerial=VB000001-AAAA0001", Assert.Single(app.Browser.Opened));
        Assert.True(app.Browser.LastResponse!.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Checkout_WithoutADevice_AlertsInstead()
    {
        await using var app = await TestApp.StartAsync();
        await app.LogInAsync();
        var catalog = app.Get<ProgramCatalogViewModel>();
        // The catalog is loaded directly, without the dashboard, so no device is selected.
        // Checkout then shows an alert and opens nothing.
        await catalog.LoadProgramsAsync("0");
        await catalog.PurchaseCommand.ExecuteAsync(Program(catalog, 3));

        await catalog.CheckoutCommand.ExecuteAsync(null);

        Assert.Empty(app.Browser.Opened);
        Assert.Equal("Select a device before checking out.", Assert.Single(app.Alerts.Shown));
    }

    [Fact]
    public async Task Payment_MarksTheProgramsPurchasedThroughTheHubAndThenAddableToThePackage()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await DashboardTests.OpenAsync(app);
        var catalog = dashboard.ProgramCatalog;
        var stress = Program(catalog, 3);
        await catalog.PurchaseCommand.ExecuteAsync(stress);
        // A package is opened for editing before payment, so AddToPackage can be tried while
        // program 3 is still unpurchased. The attempt is refused and the package stays empty.
        dashboard.PackagePanel.CreatePackageCommand.Execute(null);

        catalog.AddToPackageCommand.Execute(stress);
        Assert.Empty(dashboard.PackagePanel.EditingPrograms);

        await catalog.CheckoutCommand.ExecuteAsync(null);
        // The test server answers the checkout request with an order id header. Paying that order
        // leads to the push that marks the program purchased and empties the cart.
        var order = app.Browser.LastResponse!.Headers.GetValues("X-Order-Id").Single();
        await app.PayAsync(long.Parse(order));

        await TestApp.Eventually(() => stress.IsPurchased && catalog.CartCount == 0);
        Assert.True(stress.CanAddToPackage);
        catalog.AddToPackageCommand.Execute(stress);
        Assert.Equal("Stress Relief", Assert.Single(dashboard.PackagePanel.EditingPrograms).Name);
    }

    [Fact]
    public async Task ApiService_LoadsTheProgramListAtStart()
    {
        await using var app = await TestApp.StartAsync();
        var api = app.Get<ApiService>();

        await api.InitializeAsync();

        Assert.True(api.IsReady);
        Assert.Equal("Evening Calm", api.ProgramList.Single(p => p.Id == 1).Name);
        Assert.Equal(6, api.ProgramList.Count);
    }

    [Fact]
    public async Task PurchaseService_GivesThePurchaseUrlStatusAndLocalizedPurchasedList()
    {
        await using var app = await TestApp.StartAsync();
        await app.PayAsync(1);
        var purchases = app.Get<PurchaseService>();
        app.Get<ILocalizationService>().SetCulture("hu");

        Assert.Equal(app.ServerUrl + "/cart/?add-to-cart=501&DeviceSerial=VB000001-AAAA0001", await purchases.GetPurchaseUrlAsync(1, 1, "VB000001-AAAA0001"));
        // For this call the service returns an empty string rather than null or an exception.
        Assert.Equal("", await purchases.GetPurchaseUrlAsync(5, 1));
        Assert.True(await purchases.CheckPurchaseStatusAsync(1, 1));
        Assert.False(await purchases.CheckPurchaseStatusAsync(3, 1));

        var list = await purchases.GetPurchasedProgramsAsync(1);
        // The purchased list is localized too, and it also holds entries flagged false. Callers
        // must read IsPurchased instead of treating every entry as owned.
        Assert.Equal([("Esti nyugalom", true), ("Mély alvás program", true), ("Stresszoldás", false)], list.Select(p => (p.ProgramName, p.IsPurchased)));
    }
}
