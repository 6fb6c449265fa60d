/*
 * Covers login through LoginViewModel and the hub connection: navigation on success, keeping or
 * clearing credentials, failure and lockout, and auto-login from saved credentials. Hub pushes are
 * observed by registering for DeviceUpdateAvailableMessage on the default messenger and posting to
 * the test server's push endpoint. A push that arrives shows that the signed-in user is registered
 * on the hub. The navigation and credentials recorders keep routes and saved pairs so the tests
 * can read them back.
 */
using CommunityToolkit.Mvvm.Messaging;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;

namespace LanviVo.Tests;

public class LoginTests
{
    [Fact]
    public async Task Login_NavigatesToTheDashboardAndRegistersTheUserOnTheHub()
    {
        await using var app = await TestApp.StartAsync();
        await app.LogInAsync();

        // There is exactly one route, the absolute dashboard route, so a successful login
        // navigates only once.
        Assert.Equal(["//Dashboard"], app.Navigation.Routes);
        Assert.Equal(1, app.Get<UserService>().UserId);
        string? pushed = null;
        WeakReferenceMessenger.Default.Register<DeviceUpdateAvailableMessage>(this, (_, m) => pushed = m.SerialNumber);
        // The endpoint makes the server push an update for this serial. Receiving it shows that
        // the hub knows the user after login.
        await app.PostAsync("/test/devices/VB000001-AAAA0001/test");
        await TestApp.Eventually(() => pushed == "VB000001-AAAA0001");
    }

    [Fact]
    public async Task LoginWithoutRememberMe_ClearsCredentialsSavedEarlier()
    {
        await using var app = await TestApp.StartAsync();
        app.Credentials.Saved = (TestApp.Anna, TestApp.AnnaPassword);

        await app.LogInAsync();

        Assert.Null(app.Credentials.Saved);
    }

    [Fact]
    public async Task LostHub_CountsAsDisconnectedWhileItReconnects()
    {
        await using var app = await TestApp.StartAsync();
        var hub = app.Get<SignalRClientService>();
        await hub.StartAsync();
        Assert.True(hub.IsConnected);

        // Stopping the server drops the hub connection. IsConnected must turn false while the
        // client tries to reconnect.
        await app.StopServerAsync();

        await TestApp.Eventually(() => !hub.IsConnected);
    }

    [Fact]
    public async Task WrongPassword_ShowsLoginFailedAndStays()
    {
        await using var app = await TestApp.StartAsync();
        var login = await app.LogInAsync(password: "wrong");

        Assert.Equal("Login failed", login.ErrorMessage);
        Assert.Empty(app.Navigation.Routes);
        Assert.Equal(0, app.Get<UserService>().UserId);
    }

    [Fact]
    public async Task EmptyField_KeepsLoginDisabled()
    {
        // CanExecute depends only on both fields being non-empty, so no server is needed.
        await using var app = await TestApp.StartAsync(server: false);
        var login = app.Get<Core.ViewModels.LoginViewModel>();
        login.Email = TestApp.Anna;

        Assert.False(login.LoginCommand.CanExecute(null));
        login.Password = "x";
        Assert.True(login.LoginCommand.CanExecute(null));
    }

    [Fact]
    public async Task RepeatedFailures_LockTheButtonWithTheRetryAfterCountdown()
    {
        await using var app = await TestApp.StartAsync();
        var login = await app.LogInAsync(password: "wrong");
        // These are the second and third wrong attempts. The fourth, with the right password, is
        // started without awaiting, and the test only waits for IsLockedOut.
        await login.LoginCommand.ExecuteAsync(null);
        await login.LoginCommand.ExecuteAsync(null);

        login.Password = TestApp.AnnaPassword;
        _ = login.LoginCommand.ExecuteAsync(null);

        await TestApp.Eventually(() => login.IsLockedOut);
        // The countdown must be between 50 and 60 seconds, which allows for time passing since the
        // lockout began. The message text must contain the same number.
        Assert.InRange(login.LockoutRemainingSeconds, 50, 60);
        Assert.Contains(login.LockoutRemainingSeconds.ToString(), login.LockoutMessage);
        Assert.False(login.LoginCommand.CanExecute(null));
        Assert.Empty(app.Navigation.Routes);
    }

    [Fact]
    public async Task SavedCredentials_LogInOnInitialize()
    {
        await using var app = await TestApp.StartAsync();
        app.Credentials.Saved = (TestApp.Anna, TestApp.AnnaPassword);
        var login = app.Get<Core.ViewModels.LoginViewModel>();

        // InitializeAsync reads the saved pair, fills Email and RememberMe, and logs in without
        // any user input.
        await login.InitializeAsync();

        Assert.Equal(["//Dashboard"], app.Navigation.Routes);
        Assert.True(login.RememberMe);
        Assert.Equal(TestApp.Anna, login.Email);
    }

    [Fact]
    public async Task SavedCredentials_LoggedInBeforeTheHubStarts_StillGetTheUsersPushes()
    {
        await using var app = await TestApp.StartAsync();
        app.Credentials.Saved = (TestApp.Anna, TestApp.AnnaPassword);
        await app.Get<Core.ViewModels.LoginViewModel>().InitializeAsync();
        // The hub starts after the login, so on connecting it must register the user who is
        // already signed in for the push below to arrive.
        await app.Get<SignalRClientService>().StartAsync();
        string? pushed = null;
        WeakReferenceMessenger.Default.Register<DeviceUpdateAvailableMessage>(this, (_, m) => pushed = m.SerialNumber);

        await app.PostAsync("/test/devices/VB000001-AAAA0001/test");

        await TestApp.Eventually(() => pushed == "VB000001-AAAA0001");
    }
}
