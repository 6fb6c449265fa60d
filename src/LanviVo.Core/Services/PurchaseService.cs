using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Api;
using LanviVo.Core.Options;

namespace LanviVo.Core.Services;

public class PurchaseService : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly IBrowserService _browserService;
    private readonly ShopOptions _shopOptions;
    private readonly ILocalizationService? _localizationService;
    private readonly ILogger<PurchaseService> _logger;

    public PurchaseService(
        ApiService apiService,
        IBrowserService browserService,
        IOptions<ShopOptions> shopOptions,
        ILogger<PurchaseService> logger,
        ILocalizationService? localizationService = null)
    {
        _apiService = apiService;
        _browserService = browserService;
        _shopOptions = shopOptions.Value;
        _localizationService = localizationService;
        _logger = logger;
    }

    /// <summary>
    /// Builds the WooCommerce cart URL for one or more product IDs
    /// (?add-to-cart=1,2,5). <paramref name="deviceSerial"/> is passed as a
    /// query parameter.
    /// </summary>
    public string BuildCartCheckoutUrl(IReadOnlyList<int> wooCommerceProductIds, string deviceSerial)
    {
        var baseUrl = _shopOptions.BaseUrl.TrimEnd('/');
        var ids = string.Join(",", wooCommerceProductIds);
        // Only the serial is escaped; ids are integers joined by commas, e.g. [1,2,5] gives
        // "add-to-cart=1,2,5".
        return $"{baseUrl}/cart/?add-to-cart={ids}&DeviceSerial={Uri.EscapeDataString(deviceSerial)}";
    }

    /// <summary>
    /// Returns an empty string when the user has no row for the program or the API call fails.
    /// </summary>
    public async Task<string> GetPurchaseUrlAsync(int programDbId, int userId, string? deviceSerial = null)
    {
        _logger.LogInformation("Getting purchase URL for program {ProgramDbId}, user {UserId}", programDbId, userId);

        try
        {
            var purchasedPrograms = await _apiService.Client.PurchasedAsync(userId);
            var program = purchasedPrograms?.FirstOrDefault(p => p.ProgramDbId == programDbId);

            if (program == null)
            {
                _logger.LogWarning("No purchased-program row for ProgramDbId {ProgramDbId}", programDbId);
                // An empty string tells OpenPurchasePageAsync not to open a browser.
                return string.Empty;
            }

            // All program purchases go through WooCommerce cart with the device serial
            if (!string.IsNullOrWhiteSpace(deviceSerial))
                return BuildCartCheckoutUrl([program.ProgramId], deviceSerial);

            // Fallback: no serial available
            var baseUrl = _shopOptions.BaseUrl.TrimEnd('/');
            // Without a serial the cart URL omits the DeviceSerial parameter.
            return $"{baseUrl}/cart/?add-to-cart={program.ProgramId}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get purchase URL from API");
            return string.Empty;
        }
    }

    /// <summary>
    /// Opens the purchase page in the default browser.
    /// </summary>
    public async Task OpenPurchasePageAsync(int programDbId, int userId, string? deviceSerial = null)
    {
        var url = await GetPurchaseUrlAsync(programDbId, userId, deviceSerial);

        if (string.IsNullOrEmpty(url))
        {
            _logger.LogWarning("No purchase URL for program {ProgramDbId}", programDbId);
            return;
        }

        _logger.LogInformation("Opening purchase page: {Url}", url);
        await _browserService.OpenUrlAsync(url);
    }

    /// <summary>
    /// Opens a WooCommerce cart URL for multiple programs (one URL with comma-separated
    /// product IDs).
    /// </summary>
    public async Task OpenMultiCartAsync(IEnumerable<int> wooCommerceProgramIds, string deviceSerial)
    {
        // Avoids a copy when the caller already passes a list.
        var ids = wooCommerceProgramIds as IReadOnlyList<int> ?? wooCommerceProgramIds.ToList();
        // Nothing is opened for an empty id list or a blank serial.
        if (ids.Count == 0) return;
        if (string.IsNullOrWhiteSpace(deviceSerial))
        {
            _logger.LogWarning("OpenMultiCartAsync skipped: device serial is required");
            return;
        }

        var url = BuildCartCheckoutUrl(ids, deviceSerial);

        _logger.LogInformation("Opening multi-cart URL: {Url}", url);
        await _browserService.OpenUrlAsync(url);
    }

    /// <summary>
    /// Checks whether a program has been purchased by the given user.
    /// </summary>
    public async Task<bool> CheckPurchaseStatusAsync(int programDbId, int userId)
    {
        _logger.LogInformation("Checking purchase status for program {ProgramDbId}, user {UserId}", programDbId, userId);

        try
        {
            var purchasedPrograms = await _apiService.Client.PurchasedAsync(userId);
            // A null response counts as not purchased, as does any API failure.
            return purchasedPrograms?.Any(p => p.ProgramDbId == programDbId && p.IsPurchased) ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check purchase status");
            return false;
        }
    }

    /// <summary>
    /// Gets all purchased programs for a user.
    /// </summary>
    /// <remarks>
    /// Program display names are taken from the localized program catalog
    /// for the current culture. If that catalog is unavailable, programs get
    /// generic "Program {id}" names so the list is still returned.
    /// </remarks>
    public async Task<IReadOnlyList<PurchasedProgram>> GetPurchasedProgramsAsync(int userId)
    {
        _logger.LogInformation("Getting purchased programs for user {UserId}", userId);

        try
        {
            var lang = _localizationService?.CurrentCulture ?? "en";

            // Fire both calls in parallel.
            var localizedTask = _apiService.LoadLocalizedProgramsAsync(lang);
            var purchasedTask = _apiService.Client.PurchasedAsync(userId);
            // Both requests start before either is awaited; LoadLocalizedProgramsAsync catches its
            // own errors, so only the purchased call can fault here.
            await Task.WhenAll(localizedTask, purchasedTask);

            // Safe to read Result here because WhenAll has completed both tasks.
            var localized = localizedTask.Result;
            var purchased = purchasedTask.Result;

            // ToDictionary throws on duplicate ProgramIds, which makes the whole method return an
            // empty list.
            var nameById = localized.ToDictionary(p => p.ProgramId, p => p.ProductName);

            return purchased?.Select(p =>
            {
                var name = nameById.TryGetValue(p.ProgramId, out var n) ? n : $"Program {p.ProgramId}";
                // PurchasedProgram's fourth argument is always null here.
                return new PurchasedProgram(
                    p.ProgramId,
                    name,
                    p.IsPurchased,
                    null,
                    p.PurchaseUrl);
            }).ToList() ?? new List<PurchasedProgram>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get purchased programs");
            return Array.Empty<PurchasedProgram>();
        }
    }
}
