/*
 * Keeps the program catalog and a cart for the current device, and tracks purchases after
 * checkout. LoadProgramsAsync saves the outgoing device's cart, restores the incoming one, fetches
 * localized programs, marks purchased ones and rebuilds the category list. ApplyFilter then
 * rebuilds the flat grid list and the grouped list from AllPrograms. Checkout opens the shop, sets
 * a watch flag and starts background polling for each cart item. Confirmations then come from
 * polling, from a flow-completed message while watching, or from single-program messages when not
 * watching. Each cart change also reassigns CartCount, and package membership flags follow
 * messenger notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Enums;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;

namespace LanviVo.Core.ViewModels;

public partial class ProgramCatalogViewModel : ObservableObject, IRecipient<PurchaseCompletedMessage>, IRecipient<PurchaseFlowProcessingMessage>, IRecipient<PurchaseFlowCompletedMessage>, IRecipient<EditingPackageChangedMessage>
{
    private readonly ApiService _apiService;
    private readonly PurchaseService _purchaseService;
    private readonly UserService _userService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger<ProgramCatalogViewModel> _logger;
    private readonly IAlertService _alertService;
    /// <summary>
    /// _currentDeviceId is the key for the per-device cart dictionary; _currentDeviceSerial is
    /// passed to the shop at checkout, which refuses to start while it is blank.
    /// </summary>
    private string? _currentDeviceId;
    private string? _currentDeviceSerial;

    // Set when checkout opens the shop; purchase-flow messages are only handled while it is active.
    private bool _purchaseFlowWatchActive;

    // SynchronizationContext of the constructing (UI) thread. Used to marshal messenger
    // callbacks back to the UI thread — bound collections are not safe to mutate from a background thread.
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    // Snapshot/restore cart across PC switches.
    private readonly Dictionary<string, List<CartItem>> _deviceCarts = new();

    /// <summary>
    /// Holds display text, not an id: the entry at Categories[0] means no category filter. Its
    /// generated change hook re-runs ApplyFilter, as do the hooks for search text and status.
    /// </summary>
    [ObservableProperty]
    private string _selectedCategory;
    [ObservableProperty]
    private ProgramStatusFilter _selectedStatusFilter;
    [ObservableProperty]
    private bool _isLoading;
    [ObservableProperty]
    private bool _isPurchasing;
    /// <summary>
    /// Mirrors CartItems.Count but is not derived from it, so it is reassigned by hand after every
    /// add or remove.
    /// </summary>
    [ObservableProperty]
    private int _cartCount;
    [ObservableProperty]
    private bool _isCartOpen;

    /// <summary>
    /// Built on every read so the labels follow the current culture; the label setter below maps
    /// these same strings back to enum values.
    /// </summary>
    public string[] StatusFilterOptions => new[]
    {
        L("CatalogFilterAll"),
        L("CatalogFilterPurchased"),
        L("CatalogFilterAvailable")
    };

    public string SelectedStatusFilterLabel
    {
        get => SelectedStatusFilter switch
        {
            ProgramStatusFilter.Purchased => L("CatalogFilterPurchased"),
            ProgramStatusFilter.Available => L("CatalogFilterAvailable"),
            _ => L("CatalogFilterAll")
        };
        // Maps by comparing against the current localized strings, so any unmatched text,
        // including the "all" label or a stale label from another culture, falls back to All.
        set
        {
            var purchasedLabel = L("CatalogFilterPurchased");
            var availableLabel = L("CatalogFilterAvailable");
            SelectedStatusFilter = value == purchasedLabel ? ProgramStatusFilter.Purchased
                : value == availableLabel ? ProgramStatusFilter.Available
                : ProgramStatusFilter.All;
            // Raised here because when the mapped enum equals the current value no change hook
            // fires, and the binding would otherwise keep the text it sent.
            OnPropertyChanged(nameof(SelectedStatusFilterLabel));
        }
    }

    private string L(string key) => _localizationService.GetString(key);

    public ObservableCollection<CatalogProgramItem> AllPrograms { get; } = [];
    public ObservableCollection<CatalogProgramItem> FilteredPrograms { get; } = [];

    /// <summary>
    /// Typed as object because it interleaves CatalogGroupHeader rows with CatalogProgramItem rows.
    /// </summary>
    public ObservableCollection<object> FlatGroupedPrograms { get; } = [];
    public ObservableCollection<string> Categories { get; } = [];
    public ObservableCollection<CartItem> CartItems { get; } = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Every search keystroke rebuilds both views from scratch.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedCategoryChanged(string value) => ApplyFilter();
    partial void OnSelectedStatusFilterChanged(ProgramStatusFilter value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(SelectedStatusFilterLabel));
    }

    public ProgramCatalogViewModel(
        ApiService apiService,
        PurchaseService purchaseService,
        UserService userService,
        ILogger<ProgramCatalogViewModel> logger,
        ILocalizationService localizationService,
        IAlertService alertService)
    {
        _apiService = apiService;
        _purchaseService = purchaseService;
        _userService = userService;
        _localizationService = localizationService;
        _logger = logger;
        _alertService = alertService;
        // RegisterAll subscribes this instance for each IRecipient interface it implements.
        WeakReferenceMessenger.Default.RegisterAll(this);
        _localizationService.CultureChanged += OnLocalizationCultureChanged;
        // Seeds the "all" sentinel so ApplyFilter passes everything through even before the first
        // load.
        Categories.Add(L("CatalogFilterAll"));
    }

    /// <summary>
    /// Only index 0 is replaced; category names from the server stay as loaded until the next
    /// LoadProgramsAsync.
    /// </summary>
    private void OnLocalizationCultureChanged(object? sender, EventArgs e)
    {
        // The "all categories" sentinel must follow the culture change.
        var allKey = L("CatalogFilterAll");
        if (Categories.Count > 0)
        {
            var oldAll = Categories[0];
            Categories[0] = allKey;
            // A user-chosen category stays selected; only a selection that pointed at the old
            // sentinel text is moved to the new one.
            if (SelectedCategory == oldAll) SelectedCategory = allKey;
        }

        OnPropertyChanged(nameof(StatusFilterOptions));
        OnPropertyChanged(nameof(SelectedStatusFilterLabel));

        ApplyFilter();
    }

    /// <summary>
    /// Swaps carts first, then reloads the catalog. An optional JSON array of DB ids marks which
    /// programs this device already owns.
    /// </summary>
    public async Task LoadProgramsAsync(string deviceId, string? devicePurchasedProgramIdsJson = null, string? deviceSerial = null)
    {
        // Snapshot outgoing device's cart so it survives the switch.
        if (_currentDeviceId != null)
            _deviceCarts[_currentDeviceId] = [.. CartItems];

        _currentDeviceId = deviceId;
        _currentDeviceSerial = deviceSerial;

        // Carry over the incoming device's previous cart (if any) so switching
        // back to a device restores what was in its cart before.
        var restoredCartItems = _deviceCarts.GetValueOrDefault(deviceId) ?? [];
        // The restored CartItem objects are the same instances stored when this device was last
        // left.
        CartItems.Clear();
        foreach (var ci in restoredCartItems) CartItems.Add(ci);
        CartCount = CartItems.Count;

        IsLoading = true;
        try
        {
            _logger.LogInformation("Loading program catalog");
            // Falls back to "en" when no culture is available.
            var culture = _localizationService?.CurrentCulture ?? "en";
            var localized = await _apiService.LoadLocalizedProgramsAsync(culture);

            var purchasedIds = ParseProgramIds(devicePurchasedProgramIdsJson);
            AllPrograms.Clear();
            Categories.Clear();
            Categories.Add(L("CatalogFilterAll"));

            foreach (var prog in localized)
            {
                // Minutes use integer division: 150 seconds gives 2, and 45 seconds gives 0. A
                // TotalSecond of 0 or less gives no duration text.
                var durationText = prog.TotalSecond > 0 ? string.Format(L("DurationMinutesFormat"), prog.TotalSecond / 60) : null;
                // Price uses two decimals in the current culture, so 9.5 becomes "$9.50". IsInCart
                // is taken from the restored cart so the catalog flags match this device's cart.
                AllPrograms.Add(new CatalogProgramItem
                {
                    Id = prog.Id,
                    ProgramId = prog.ProgramId,
                    Name = prog.ProductName,
                    Category = prog.MainCategoryName,
                    SubCategory = prog.CategoryName,
                    Price = "$" + prog.Price.ToString("F2"),
                    TotalSecond = prog.TotalSecond,
                    DurationText = durationText,
                    IsPurchased = purchasedIds.Contains(prog.Id),
                    IsInCart = restoredCartItems.Any(c => c.ProgramDbId == prog.Id)
                });

                // Categories keep first-seen order, while the grouped list orders headers by name.
                if (!Categories.Contains(prog.MainCategoryName))
                    Categories.Add(prog.MainCategoryName);
            }

            ApplyFilter();
            _logger.LogInformation("Loaded {Count} programs, {Purchased} purchased for device", AllPrograms.Count, purchasedIds.Count);
        }
        catch (Exception ex)
        {
            // Errors are only logged; by this point the cart has already been switched to the new
            // device.
            _logger.LogError(ex, "Failed to load program catalog");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Returns an empty set for null or blank input, a JSON null, or anything that fails to parse
    /// as a list of integers. Duplicates collapse, so "[3,7,7]" gives {3,7}.
    /// </summary>
    private static HashSet<int> ParseProgramIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            var ids = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(json);
            if (ids != null)
            {
                var result = new HashSet<int>();
                foreach (var id in ids)
                    result.Add(id);
                return result;
            }
            return [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Clears and refills both bound collections on every call, in order: search, then category,
    /// then status.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredPrograms.Clear();
        FlatGroupedPrograms.Clear();

        // 1. Filtrele
        IEnumerable<CatalogProgramItem> query = AllPrograms;

        // Name, category and subcategory match case-insensitively. The id matches as digits, so
        // "12" also hits Id 120.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            query = query.Where(p =>
                p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                p.Category.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                (p.SubCategory?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                p.Id.ToString().Contains(SearchText));
        }

        // Default "All Categories" (sentinel = Categories[0]) must be a genuine
        // passthrough — otherwise AllPrograms.Where(p => p.Category == "Tüm Kategoriler")
        // returns nothing and the grid stays empty on initial load.
        if (!string.IsNullOrEmpty(SelectedCategory) && Categories.Count > 0 && SelectedCategory != Categories[0])
        {
            query = query.Where(p => p.Category == SelectedCategory);
        }

        query = SelectedStatusFilter switch
        {
            ProgramStatusFilter.Purchased => query.Where(p => p.IsPurchased),
            ProgramStatusFilter.Available => query.Where(p => !p.IsPurchased),
            _ => query,
        };

        // Materialized once so the grid list and the grouped list come from the same snapshot.
        var filteredList = query.ToList();

        // 2. Grid icin filtrelenmis sonucu doldur
        foreach (var p in filteredList)
        {
            FilteredPrograms.Add(p);
        }

        // 3. Her kategori bir CatalogGroupHeader, sonra o kategoriye ait programlar gelir.
        var groups = filteredList.GroupBy(p => p.Category).OrderBy(g => g.Key);
        // Each header comes before its programs. Within a group, programs keep their AllPrograms
        // order.
        foreach (var group in groups)
        {
            FlatGroupedPrograms.Add(new CatalogGroupHeader { Category = group.Key });
            foreach (var p in group)
            {
                FlatGroupedPrograms.Add(p);
            }
        }
    }

    [RelayCommand]
    private void ToggleCart() => IsCartOpen = !IsCartOpen;

    [RelayCommand]
    private async Task RemoveFromCartAsync(CartItem item)
    {
        // Nothing changes unless the user confirms in the dialog.
        if (!await _alertService.ConfirmAsync(
            L("RemoveFromCartTitle"),
            string.Format(L("RemoveFromCartMessage"), item.Name),
            L("Delete"),
            L("Cancel")))
            return;

        CartItems.Remove(item);
        CartCount = CartItems.Count;

        // Only the in-cart flag is cleared; purchase state is untouched.
        var catalogItem = AllPrograms.FirstOrDefault(p => p.Id == item.ProgramDbId);
        if (catalogItem is not null)
            catalogItem.IsInCart = false;
    }

    [RelayCommand]
    private async Task CheckoutAsync()
    {
        // An empty cart does nothing.
        if (CartItems.Count == 0) return;
        if (string.IsNullOrWhiteSpace(_currentDeviceSerial))
        {
            await _alertService.AlertAsync(L("AlertDeviceRequiredTitle"), L("AlertDeviceRequiredBody"), "Rendben");
            return;
        }

        // Cart items store the internal DB id; the WooCommerce bridge needs the
        // bridge product id (CatalogProgramItem.ProgramId). Drop items that can't
        // be mapped instead of throwing the whole checkout out for one bad row.
        var wooBridgeIds = CartItems
            .Select(c => AllPrograms.FirstOrDefault(p => p.Id == c.ProgramDbId)?.ProgramId ?? 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // Reached when no cart item maps to a positive bridge id.
        if (wooBridgeIds.Count == 0)
        {
            await _alertService.AlertAsync(L("AlertCartTitle"), L("AlertCartWooError"), "Rendben");
            return;
        }

        IsCartOpen = false;
        // Set before the shop opens so flow messages from this checkout are accepted. While it
        // stays set, single PurchaseCompletedMessage events are ignored.
        _purchaseFlowWatchActive = true;
        await _purchaseService.OpenMultiCartAsync(wooBridgeIds, _currentDeviceSerial);

        // Iterates a copy because the polling and message paths later remove items from CartItems.
        // Each poll is fire-and-forget, and cart items missing from AllPrograms get no poll.
        foreach (var cartItem in CartItems.ToList())
        {
            var catalogItem = AllPrograms.FirstOrDefault(p => p.Id == cartItem.ProgramDbId);
            if (catalogItem is not null)
                _ = PollPurchaseStatusAsync(catalogItem);
        }
    }

    [RelayCommand]
    private Task PurchaseAsync(CatalogProgramItem? program)
    {
        // Despite its name, this only adds to the cart. Already purchased programs and programs
        // already in the cart are ignored.
        if (program is null || program.IsPurchased) return Task.CompletedTask;
        if (CartItems.Any(c => c.ProgramDbId == program.Id)) return Task.CompletedTask;

        _logger.LogInformation("Adding {Name} to cart", program.Name);
        CartItems.Add(new CartItem(program.Id, program.Name, program.Price ?? "", program.DurationText));
        CartCount = CartItems.Count;
        program.IsInCart = true;
        // Opens the cart panel so the addition is visible.
        IsCartOpen = true;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Without a captured context, for example when constructed off a UI thread, the action runs
    /// inline on the calling thread.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        // post, not send: completion arrives from an arbitrary SignalR callback thread;
        // blocking it here would stall the messenger dispatcher for other recipients.
        if (_uiContext != null)
            _uiContext.Post(_ => action(), null);
        else
            action();
    }

    /// <summary>
    /// Waits 30 s, then checks up to 12 times with 5 s between checks, so the last check comes
    /// about 85 s after checkout. It stops early if the program is already marked purchased, or
    /// when a check succeeds.
    /// </summary>
    private async Task PollPurchaseStatusAsync(CatalogProgramItem program)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            if (program.IsPurchased) return;

            for (var i = 0; i < 12; i++)
            {
                if (await _purchaseService.CheckPurchaseStatusAsync(program.Id, _userService.UserId))
                {
                    // This path does not re-run ApplyFilter, so the views keep their rows until
                    // the next filter pass.
                    RunOnUiThread(() =>
                    {
                        program.IsPurchased = true;
                        program.IsInCart = false;
                        var ci = CartItems.FirstOrDefault(c => c.ProgramDbId == program.Id);
                        if (ci is not null) CartItems.Remove(ci);
                        CartCount = CartItems.Count;
                    });
                    _logger.LogInformation("Purchase confirmed via polling for {Id}", program.Id);
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from a status check, ends polling for this program and
            // is only logged.
            _logger.LogError(ex, "Purchase polling failed for {Id}", program.Id);
        }
    }

    [RelayCommand]
    private void AddToPackage(CatalogProgramItem? program)
    {
        // Only purchased programs can be added to a package; the message carries the DB id.
        if (program is null || !program.IsPurchased) return;
        _logger.LogInformation("Adding {Name} to current package", program.Name);
        WeakReferenceMessenger.Default.Send(new AddProgramToPackageMessage(program.Id, program.Name, program.Category));
    }

    /// <summary>
    /// A single-program completion applies only when no checkout flow is being watched; during a
    /// flow, the flow-completed message does the marking.
    /// </summary>
    public void Receive(PurchaseCompletedMessage message)
    {
        if (!_purchaseFlowWatchActive)
        {
            MarkPurchasedFromSignalR(message.ProgramId);
        }
    }

    public void Receive(PurchaseFlowProcessingMessage message)
    {
        // Both flow handlers ignore events for other users and events outside a watched checkout.
        if (!_purchaseFlowWatchActive || message.Payload.UserId != _userService.UserId)
            return;
        _logger.LogInformation("Purchase flow processing (order {OrderId}), waiting for fulfillment", message.Payload.OrderId);
    }

    public void Receive(PurchaseFlowCompletedMessage message)
    {
        if (!_purchaseFlowWatchActive || message.Payload.UserId != _userService.UserId)
            return;

        // Re-resolving by program id here mutates the current AllPrograms instance
        // instead of one captured at checkout.
        RunOnUiThread(() =>
        {
            // The ids are bridge product ids sent as strings; non-numeric entries are skipped.
            foreach (var catalogItem in message.Payload.ProgramIds ?? [])
            {
                if (int.TryParse(catalogItem, out var id))
                    MarkPurchasedCore(id);
            }
            // Cleared on the UI thread after marking, so one completed flow ends the watch and
            // single-program messages apply again.
            _purchaseFlowWatchActive = false;
            ApplyFilter();
        });

        _logger.LogInformation("Purchase flow completed for order {OrderId}", message.Payload.OrderId);
    }

    private void MarkPurchasedFromSignalR(string programIdStr)
    {
        // Accepts either the DB id or the bridge id as text. The first program in AllPrograms that
        // matches either one wins.
        var program = AllPrograms.FirstOrDefault(p => p.Id.ToString() == programIdStr || p.ProgramId.ToString() == programIdStr);
        // Checked before posting, so unknown or already purchased programs queue no UI work.
        if (program is null || program.IsPurchased) return;

        // SignalR callbacks arrive on the WebSocket receive thread, not the UI thread.
        RunOnUiThread(() =>
        {
            program.IsPurchased = true;
            program.IsInCart = false;
            var ci = CartItems.FirstOrDefault(c => c.ProgramDbId == program.Id);
            if (ci is not null) CartItems.Remove(ci);
            CartCount = CartItems.Count;
            ApplyFilter();
        });
    }

    /// <summary>Mutates the current AllPrograms instance matching a WooCommerce
    /// bridge program id — resolved freshly on every call, never a captured reference.</summary>
    private void MarkPurchasedCore(int wooCommerceProgramId)
    {
        // Does no thread marshalling and no filtering itself. Its caller runs it inside
        // RunOnUiThread and calls ApplyFilter once after all ids.
        var program = AllPrograms.FirstOrDefault(p => p.ProgramId == wooCommerceProgramId);
        if (program is null || program.IsPurchased) return;

        program.IsPurchased = true;
        program.IsInCart = false;
        var ci = CartItems.FirstOrDefault(c => c.ProgramDbId == program.Id);
        if (ci is not null) CartItems.Remove(ci);
        CartCount = CartItems.Count;
    }

    /// <summary>
    /// Every program's flag is reassigned, so programs absent from the message are cleared from the
    /// package.
    /// </summary>
    public void Receive(EditingPackageChangedMessage message)
    {
        foreach (var item in AllPrograms)
        {
            item.IsInPackage = message.ProgramIds.Contains(item.Id);
        }
    }
}
