/*
 * Holds the currently selected device, untyped, as a change-notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanviVo.Core.Services;

public partial class DeviceService : ObservableObject
{
    [ObservableProperty]
    private object? _selectedDevice;
}
