using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Core.Services;

public partial class UserService : ObservableObject
{
    private readonly ICredentialStore _credentialStore;
    private readonly ILogger<UserService> _logger;

    [ObservableProperty]
    private int _userId;

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isLockedOut;

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private bool _rememberMe;

    public ObservableCollection<object> Devices { get; } = [];

    public UserService(ICredentialStore credentialStore, ILogger<UserService> logger)
    {
        _credentialStore = credentialStore;
        _logger = logger;
    }

    /// <summary>
    /// Restores saved credentials on app startup. Does NOT auto-log in.
    /// </summary>
    public async Task TryRestoreCredentialsAsync()
    {
        // A failed read of the store is logged and swallowed so startup continues with empty
        // fields.
        try
        {
            var saved = await _credentialStore.GetCredentialsAsync();
            if (saved is not null)
            {
                UserName = saved.Value.UserName;
                Password = saved.Value.Password;
                // RememberMe is set so that the next successful login saves the restored
                // credentials again.
                RememberMe = true;
                _logger.LogInformation("Credentials restored for user {UserName}", saved.Value.UserName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to restore credentials");
        }
    }

    /// <summary>
    /// Saves credentials if RememberMe is checked, clears them otherwise.
    /// Called after successful login.
    /// </summary>
    public async Task SaveCredentialsAsync()
    {
        // With RememberMe off nothing is written, and any earlier saved entry is removed from the
        // store.
        if (RememberMe && !string.IsNullOrEmpty(UserName))
        {
            await _credentialStore.SaveCredentialsAsync(UserName, Password);
        }
        else if (!RememberMe)
        {
            await _credentialStore.ClearCredentialsAsync();
        }
    }

    /// <summary>
    /// Clears stored credentials (logout or RememberMe unchecked).
    /// </summary>
    public async Task ClearCredentialsAsync()
    {
        // The store is cleared before the in-memory state, so a throw here leaves the user fields
        // untouched.
        await _credentialStore.ClearCredentialsAsync();
        UserName = string.Empty;
        Password = string.Empty;
        UserId = 0;
        IsLoggedIn = false;
        RememberMe = false;
        Devices.Clear();
    }
}
