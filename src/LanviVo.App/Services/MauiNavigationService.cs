/*
 * Sends navigation requests to the current Shell and shows popups that are looked up by name in
 * the service container.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using LanviVo.Core.Interfaces;
using LanviVo.App.Popups;

namespace LanviVo.App.Services;

public class MauiNavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;

    public MauiNavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Task NavigateToAsync(string route) =>
        Shell.Current.GoToAsync(route);

    public Task NavigateToAsync(string route, IDictionary<string, object> parameters) =>
        Shell.Current.GoToAsync(route, parameters);

    /// <summary>
    /// The ".." route pops one level off the Shell navigation stack.
    /// </summary>
    public Task GoBackAsync() =>
        Shell.Current.GoToAsync("..");

    /// <summary>
    /// Returns null without showing anything when the name is unknown or the popup is not
    /// registered. Otherwise it awaits the popup on Shell's current page and returns its result.
    /// </summary>
    public async Task<object?> ShowPopupAsync(string popupName)
    {
        var popup = ResolvePopup(popupName);
        if (popup is null) return null;
        return await Shell.Current.CurrentPage.ShowPopupAsync(popup);
    }

    /// <summary>
    /// Only "AddDevice" maps to a popup. The container is asked on every call, so whether an
    /// instance is reused depends on how the popup was registered.
    /// </summary>
    private Popup? ResolvePopup(string name) => name switch
    {
        "AddDevice" => _serviceProvider.GetService<AddDevicePopup>(),
        _ => null
    };
}
