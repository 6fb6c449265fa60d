using CommunityToolkit.Mvvm.ComponentModel;

namespace LanviVo.App.Services;

/// <summary>Bumps after UI culture changes so views can re-localize.</summary>
public sealed class UiCultureRefreshNotifier : ObservableObject
{
    private int _version;

    public int Version
    {
        get => _version;
        private set => SetProperty(ref _version, value);
    }

    /// <summary>
    /// Each bump changes Version, so views bound to it re-evaluate localized text even when the
    /// culture is unchanged.
    /// </summary>
    public void Bump() => Version++;
}
