/*
 * Tests the dashboard's device list, deletion, logout, hub-driven refresh and USB stick
 * recognition. OpenAsync is shared with the catalog and package tests. It logs in and refreshes
 * devices as the page does on appearing. It then waits until the catalog for the auto-selected
 * first device has loaded, so callers can use ProgramCatalog straight away. USB events are
 * produced by sending connect and disconnect messages for the temporary stick folder on the
 * default messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;
using LanviVo.Core.ViewModels;

namespace LanviVo.Tests;

public class DashboardTests
{
    /// <summary>Logs Anna in and opens the dashboard, as the page does when it appears.</summary>
    internal static async Task<DashboardViewModel> OpenAsync(TestApp app)
    {
        await app.LogInAsync();
        var dashboard = app.Get<DashboardViewModel>();
        await dashboard.RefreshDevicesCommand.ExecuteAsync(null);
        // Waiting for both a non-empty list and IsLoading false avoids reading a catalog that the
        // device selection has only partly filled.
        await TestApp.Eventually(() => dashboard.ProgramCatalog.AllPrograms.Count > 0 && !dashboard.ProgramCatalog.IsLoading);
        return dashboard;
    }

    [Fact]
    public async Task DeviceList_LoadsTheUsersDevicesAndSelectsTheFirst()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);

        Assert.Equal(["VB000001-AAAA0001", "VB000002-AAAA0002"], dashboard.Devices.Select(d => d.SerialNumber));
        Assert.Same(dashboard.Devices[0], dashboard.SelectedDevice);
        Assert.Equal("Morning", dashboard.ActivePackageDisplay);
        Assert.Equal("Signed in as anna@example.com", dashboard.UserDisplayLine);
        // Packages arrive asynchronously after a device is selected, so the test waits for them
        // instead of asserting at once.
        await TestApp.Eventually(() => dashboard.PackagePanel.Packages.Count == 1);
    }

    [Fact]
    public async Task Delete_RemovesTheDeviceFromTheUser()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);

        await dashboard.DeleteDeviceCommand.ExecuteAsync(dashboard.Devices[1]);

        Assert.Single(dashboard.Devices);
        // The server is checked as well, so deletion is more than removing the device from the
        // local list.
        Assert.Single(await app.Get<ApiService>().Client.GetUserDevicesAsync(1));
    }

    [Fact]
    public async Task Logout_ClearsTheUserAndGoesToLogin()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        // Credentials are saved first to show that logout clears them as well as the in-memory
        // user.
        app.Credentials.Saved = (TestApp.Anna, TestApp.AnnaPassword);

        await dashboard.LogoutCommand.ExecuteAsync(null);

        Assert.Equal("//Login", app.Navigation.Routes.Last());
        Assert.Equal(0, app.Get<UserService>().UserId);
        Assert.Null(app.Credentials.Saved);
    }

    [Fact]
    public async Task TestPushFromTheHub_RefreshesTheList()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        // Device 3 is attached to the user only on the server. The dashboard keeps showing two
        // devices until the hub's test push makes it reload.
        await app.Get<ApiService>().Client.AddusertodeviceAsync(1, 3);

        await app.PostAsync("/test/devices/VB000001-AAAA0001/test");

        await TestApp.Eventually(() => dashboard.Devices.Count == 3);
    }

    [Fact]
    public async Task Usb_AStickWithADevicesRegistrationFileSelectsAndMarksItUntilDisconnected()
    {
        await using var app = await TestApp.StartAsync();
        var dashboard = await OpenAsync(app);
        var file = await app.Get<ApiService>().Client.GetRegistrationFileAsync("2");
        // Writing device 2's registration file to the stick makes it the device that the connect
        // message resolves to.
        app.Get<FileManagerService>().CreateSerialFileToDevice(file, app.Stick.Root);

        WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(app.Stick.Root));

        // Recognition selects the matching device even though the first one was selected before,
        // and only that device is flagged connected.
        await TestApp.Eventually(() => dashboard.SelectedDevice?.Id == 2);
        Assert.True(dashboard.SelectedDevice!.IsConnected);
        Assert.False(dashboard.Devices[0].IsConnected);
        Assert.Equal("VB000002-AAAA0002", dashboard.ConnectedDeviceSerial);
        Assert.Equal(app.Stick.Root, dashboard.ConnectedDiskDisplay);

        WeakReferenceMessenger.Default.Send(new UsbDisconnectedMessage(app.Stick.Root));

        // The disconnect is handled synchronously: state is cleared right after Send, with no
        // waiting.
        Assert.False(dashboard.IsUsbConnected);
        Assert.Null(dashboard.ConnectedDeviceSerial);
        Assert.DoesNotContain(dashboard.Devices, d => d.IsConnected);
        Assert.Equal("No USB device attached", dashboard.ConnectedDiskDisplay);
    }
}
