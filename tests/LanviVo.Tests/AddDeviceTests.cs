/*
 * Covers the add-device view model. The serial entry splits pasted text into two eight-character
 * halves, and validation checks the serial against the test server. A USB connect message then
 * writes the registration file to the stick and assigns the device to the logged-in user. The flow
 * tests share ValidateAsync, which logs in before validating, so every flow starts from a
 * signed-in session. The entry test runs without a server because it only checks local parsing and
 * CanExecute.
 */
using CommunityToolkit.Mvvm.Messaging;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.ViewModels;

namespace LanviVo.Tests;

public class AddDeviceTests
{
    [Fact]
    public async Task SerialEntry_SplitsAPastedSerialAndValidatesOnlyEightPlusEight()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var add = app.Get<AddDeviceViewModel>();

        // Assigning a whole dashed serial to the first part splits it across both parts. The
        // undashed form further down is cut the same way, 16 characters into 8 + 8.
        add.SerialPart1 = "VB000003-AAAA0003";
        Assert.Equal(("VB000003", "AAAA0003"), (add.SerialPart1, add.SerialPart2));
        Assert.True(add.ValidateSerialCommand.CanExecute(null));

        // A seven-character second half makes validation unavailable, so CanExecute needs both
        // halves to be exactly eight characters.
        add.SerialPart2 = "AAAA000";
        Assert.False(add.ValidateSerialCommand.CanExecute(null));

        add.SerialPart1 = "VB000004AAAA0004";
        Assert.Equal(("VB000004", "AAAA0004"), (add.SerialPart1, add.SerialPart2));
    }
}

public class AddDeviceFlowTests
{
    private static async Task<AddDeviceViewModel> ValidateAsync(TestApp app, string serial)
    {
        await app.LogInAsync();
        var add = app.Get<AddDeviceViewModel>();
        add.SerialPart1 = serial;
        // Awaiting the command, rather than calling Execute, means the server round trip has
        // finished before callers read IsWaitingForUsb or ErrorMessage.
        await add.ValidateSerialCommand.ExecuteAsync(null);
        return add;
    }

    [Fact]
    public async Task UnownedSerial_ThenTheStick_WritesVitalEncAndGivesTheDeviceToTheUser()
    {
        await using var app = await TestApp.StartAsync();
        var add = await ValidateAsync(app, "VB000003-AAAA0003");
        Assert.True(add.IsWaitingForUsb);

        // The view model listens on the default messenger, so this send drives the same path a
        // detected stick would.
        WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(app.Stick.Root));

        await TestApp.Eventually(() => add.IsComplete);
        var api = app.Get<Core.Services.ApiService>().Client;
        // The bytes on the stick must equal the server's registration file for device 3, which
        // shows it was written unchanged to .data/vital.enc.
        Assert.Equal(await api.GetRegistrationFileAsync("3"), File.ReadAllBytes(Path.Combine(app.Stick.Root, ".data", "vital.enc")));
        // UserId 1 is the user LogInAsync signs in, which confirms the device now belongs to that
        // account.
        Assert.Equal(1, (await api.SerialAsync("VB000003-AAAA0003")).UserId);
    }

    [Fact]
    public async Task EditingAValidatedSerial_NeedsANewValidationBeforeTheStickRegistersIt()
    {
        await using var app = await TestApp.StartAsync();
        var add = await ValidateAsync(app, "VB000003-AAAA0003");

        // Changing a half after validation drops the validated state. The USB message that follows
        // is therefore ignored: the stick is not marked connected and the serial stays unowned,
        // with UserId 0.
        add.SerialPart2 = "AAAA0009";
        WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(app.Stick.Root));

        Assert.False(add.IsUsbConnected);
        Assert.Equal(0, (await app.Get<Core.Services.ApiService>().Client.SerialAsync("VB000003-AAAA0003")).UserId);
    }

    /// <summary>
    /// One theory covers both rejection paths, and each case must leave the view model out of the
    /// waiting-for-USB state.
    /// </summary>
    [Theory]
    [InlineData("VB000009-AAAA0009", "Wrong serial number.")]
    [InlineData("VB000004-AAAA0004", "This device is already registered to an account.")]
    public async Task UnknownOrOwnedSerial_ShowsItsError(string serial, string error)
    {
        await using var app = await TestApp.StartAsync();
        var add = await ValidateAsync(app, serial);

        Assert.Equal(error, add.ErrorMessage);
        Assert.False(add.IsWaitingForUsb);
    }
}
