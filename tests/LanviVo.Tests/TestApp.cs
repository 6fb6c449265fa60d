using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using LanviVo.App.Services;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Options;
using LanviVo.Core.Services;
using LanviVo.Core.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using VitalApiServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviVo.Tests;

/// <summary>
/// The Core classes joined as MauiProgram joins them, against the Vital API stand-in on a free
/// 127.0.0.1 port; only the host parts (alerts, navigation, browser, credential store, the USB
/// stick's volumes, the UI thread) are stood in.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string Anna = "anna@example.com", AnnaPassword = "Anna-Pass1";

    private readonly WebApplication? _server;
    public string ServerUrl { get; }
    public ServiceProvider Services { get; }
    public Alerts Alerts { get; } = new();
    public Navigation Navigation { get; } = new();
    public Browser Browser { get; } = new();
    public MemoryCredentialStore Credentials { get; } = new();
    public StickVolumes Stick { get; } = new();

    /// <summary>
    /// Off-platform MAUI has no UI thread: MainThread and the dispatcher run work at once on the
    /// calling thread.
    /// </summary>
    [ModuleInitializer]
    internal static void InstallUiThread()
    {
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
    }

    private TestApp(WebApplication? server, string serverUrl)
    {
        _server = server;
        ServerUrl = serverUrl;
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FenmeDor:BaseAddress"] = serverUrl + "/",
            ["FenmeDor:HubUrl"] = serverUrl + "/signalr",
            ["Shop:BaseUrl"] = serverUrl,
        }).Build();

        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.AddHttpClient("VitalApi", client => client.BaseAddress = new Uri(configuration["FenmeDor:BaseAddress"]!));
        services
            .AddSingleton<ApiService>()
            .AddSingleton<UserService>()
            .AddSingleton<DeviceService>()
            .AddSingleton<CommonService>()
            .AddSingleton<ISiblingVolumeEnumerator>(Stick)
            .AddSingleton<FileManagerService>()
            .AddSingleton<SignalRClientService>()
            .AddSingleton<PurchaseService>()
            .AddSingleton<UploadService>()
            .AddSingleton<INavigationService>(Navigation)
            .AddSingleton<UiCultureRefreshNotifier>()
            .AddSingleton<ILocalizationService, ResxLocalizationService>()
            .AddSingleton<IAlertService>(Alerts)
            .AddSingleton<IBrowserService>(Browser)
            .AddTransient<LoginViewModel>()
            .AddTransient<PackageManagementViewModel>()
            .AddTransient<ProgramCatalogViewModel>()
            .AddTransient<DashboardViewModel>()
            .AddTransient<AddDeviceViewModel>()
            .AddSingleton<IZipExtractor, LanviVo.Platform.Windows.ZipExtractor>()
            .AddSingleton<ICredentialStore>(Credentials)
            .AddSingleton<IUsbDetectionService, NoOpUsbDetectionService>()
            .Configure<ShopOptions>(configuration.GetSection("Shop"));
        Services = services.BuildServiceProvider();
    }

    /// <summary>Starts a fresh stand-in server (its seed data) unless <paramref name="server"/> is false.</summary>
    public static async Task<TestApp> StartAsync(bool server = true)
    {
        if (!server)
            return new TestApp(null, "http://127.0.0.1:9");
        var app = VitalApiServerHost.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new TestApp(app, app.Urls.First());
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Logs Anna in through the login screen and the hub, as the app does at start.</summary>
    public async Task<LoginViewModel> LogInAsync(string email = Anna, string password = AnnaPassword)
    {
        await Get<SignalRClientService>().StartAsync();
        var login = Get<LoginViewModel>();
        login.Email = email;
        login.Password = password;
        await login.LoginCommand.ExecuteAsync(null);
        return login;
    }

    /// <summary>Calls a test-only route of the stand-in shop, as a test's own call.</summary>
    public async Task<HttpResponseMessage> PostAsync(string route)
    {
        using var client = new HttpClient();
        var response = await client.PostAsync(ServerUrl + route, null);
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>Pays an order (Anna's seeded order 1 holds programs 1 and 2 for device 1) as a test's own step.</summary>
    public Task PayAsync(long orderId) => PostAsync($"/test/orders/{orderId}/pay");

    /// <summary>Stops the stand-in server, as a network drop would end the hub's connection.</summary>
    public Task StopServerAsync() => _server!.StopAsync();

    public async ValueTask DisposeAsync()
    {
        // The view models of one test stop receiving messages before the next test starts.
        WeakReferenceMessenger.Default.Reset();
        await Services.GetRequiredService<SignalRClientService>().DisposeAsync();
        await Services.DisposeAsync();
        Stick.Dispose();
        if (_server is not null)
            await _server.DisposeAsync();
    }

    /// <summary>Waits until the condition holds: hub pushes and posted UI work arrive on other threads.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}

public sealed class Alerts : IAlertService
{
    public bool Answer { get; set; } = true;
    public List<string> Shown { get; } = [];

    public Task<bool> ConfirmAsync(string title, string message, string accept, string cancel)
    {
        Shown.Add(message);
        return Task.FromResult(Answer);
    }

    public Task AlertAsync(string title, string message, string close = "Rendben")
    {
        Shown.Add(message);
        return Task.CompletedTask;
    }
}

public sealed class Navigation : INavigationService
{
    public List<string> Routes { get; } = [];
    public Task NavigateToAsync(string route) { Routes.Add(route); return Task.CompletedTask; }
    public Task NavigateToAsync(string route, IDictionary<string, object> parameters) => NavigateToAsync(route);
    public Task GoBackAsync() => NavigateToAsync("..");
    public Task<object?> ShowPopupAsync(string popupName) { Routes.Add(popupName); return Task.FromResult<object?>(null); }
}

/// <summary>Requests the URL as a browser would, and keeps the answer.</summary>
public sealed class Browser : IBrowserService
{
    public List<string> Opened { get; } = [];
    public HttpResponseMessage? LastResponse { get; private set; }

    public async Task OpenUrlAsync(string url)
    {
        Opened.Add(url);
        using var client = new HttpClient();
        LastResponse = await client.GetAsync(url);
    }
}

public sealed class MemoryCredentialStore : ICredentialStore
{
    public (string UserName, string Password)? Saved { get; set; }
    public Task<(string UserName, string Password)?> GetCredentialsAsync() => Task.FromResult(Saved);
    public Task SaveCredentialsAsync(string userName, string password) { Saved = (userName, password); return Task.CompletedTask; }
    public Task ClearCredentialsAsync() { Saved = null; return Task.CompletedTask; }
}

/// <summary>The USB stick: a folder the test makes, the only volume on its disk.</summary>
public sealed class StickVolumes : ISiblingVolumeEnumerator, IDisposable
{
    private readonly TempFolder _folder = new();
    public string Root => _folder.Path;
    public IReadOnlyList<string> GetAllVolumeRootsOnSamePhysicalDisk(string oneVolumeName) => [Root];
    public void Dispose() => _folder.Dispose();
}

public sealed class InlineDispatcherProvider : IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => new InlineDispatcher();

    private sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { action(); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
