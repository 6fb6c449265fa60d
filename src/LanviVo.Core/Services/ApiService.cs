/*
 * Wraps the "VitalApi" named HttpClient. A generated IClient built on it loads the program catalog
 * into an observable list and sets IsReady. Direct requests on the same client download package
 * files and fill a cache of localized programs. Relative URLs here therefore resolve against that
 * named client's base address. InitializeAsync and LoadLocalizedProgramsAsync log and swallow
 * errors, reporting failure through IsReady or an empty cache, while DownloadPackageFileAsync lets
 * HTTP and decoding errors reach the caller.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Generated;
using LanviVo.Core.Models.Api;

namespace LanviVo.Core.Services;

public partial class ApiService : ObservableObject
{
    private readonly ILogger<ApiService> _logger;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The source-generated IsReady property raises PropertyChanged; it becomes true only after
    /// InitializeAsync succeeds and is set back to false when loading fails.
    /// </summary>
    [ObservableProperty]
    private bool _isReady;

    public IClient Client { get; }

    /// <summary>
    /// The same collection instance is reused across loads: InitializeAsync clears and refills it
    /// in place, raising collection-change events.
    /// </summary>
    public ObservableCollection<VitalApiProgram> ProgramList { get; } = [];

    /// <summary>
    /// Localized programs as last loaded by <see cref="LoadLocalizedProgramsAsync"/>.
    /// </summary>
    public IReadOnlyList<LocalizedProgram> LocalizedProgramCache { get; private set; } =
        Array.Empty<LocalizedProgram>();

    public ApiService(IHttpClientFactory httpClientFactory, ILogger<ApiService> logger)
    {
        _logger = logger;
        _httpClient = httpClientFactory.CreateClient("VitalApi");
        Client = new Client(_httpClient);
    }

    public async Task InitializeAsync()
    {
        try
        {
            _logger.LogInformation("Initializing API service, loading programs...");
            var programs = await Client.ProgramsAsync();
            // Clear runs only after the fetch returned, so a thrown request leaves the previous
            // list intact.
            ProgramList.Clear();
            foreach (var p in programs!)
                ProgramList.Add(p);

            IsReady = true;
            _logger.LogInformation("API service initialized, {Count} programs loaded", ProgramList.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize API service");
            IsReady = false;
        }
    }

    public async Task<byte[]> DownloadPackageFileAsync(int packageId, CancellationToken ct = default)
    {
        var url = $"api/ProgramPackage/programpackagedevicefile?programPackageId={packageId}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/octet-stream");
        request.Headers.Accept.ParseAdd("application/zip");
        request.Headers.Accept.ParseAdd("*/*");
        // ResponseContentRead buffers the whole body before returning, so the reads below come
        // from memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);

        // 204 NoContent means the server has no file for this package.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            _logger.LogWarning(
                "Server returned 204 No Content for package {PackageId} — no file available",
                packageId);
            return Array.Empty<byte>();
        }

        // Any other non-success status throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();

        var contentType = response.Content.Headers.ContentType?.MediaType;
        _logger.LogInformation(
            "Package {PackageId} download response: {StatusCode}, Content-Type: {ContentType}, Content-Length: {Length}",
            packageId, (int)response.StatusCode, contentType, response.Content.Headers.ContentLength);

        if (string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            var rawJson = await response.Content.ReadAsStringAsync(ct);
            // A JSON body is read as a quoted Base64 string, e.g. `  "AAEC"  ` trims to AAEC and
            // decodes to the three bytes 00 01 02; input that is not valid Base64 throws
            // FormatException.
            var cleaned = rawJson.Trim().Trim('"');
            var decoded = Convert.FromBase64String(cleaned);
            _logger.LogInformation(
                "Package {PackageId}: decoded Base64 JSON response to {Bytes} bytes",
                packageId, decoded.Length);
            return decoded;
        }

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Fetches the API's localized program list for the given culture and
    /// stores it in <see cref="LocalizedProgramCache"/>. On failure the cache
    /// is emptied.
    /// </summary>
    public async Task<IReadOnlyList<LocalizedProgram>> LoadLocalizedProgramsAsync(string lang = "en")
    {
        try
        {
            // EscapeDataString keeps the query well-formed for unusual tags, e.g. "zh Hans"
            // becomes zh%20Hans.
            var url = $"api/Program/localizedprograms?lang={Uri.EscapeDataString(lang)}";
            var entries = await _httpClient.GetFromJsonAsync<List<LocalizedProgram>>(url);
            LocalizedProgramCache = entries ?? new List<LocalizedProgram>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load localized programs for lang={Lang}", lang);
            LocalizedProgramCache = Array.Empty<LocalizedProgram>();
        }
        return LocalizedProgramCache;
    }
}
