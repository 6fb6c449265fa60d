/*
 * Wraps one API device for list display. Its read-only properties pass device fields straight
 * through, and it adds an observable IsConnected flag that the dashboard sets when the attached
 * USB disk matches this device.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanviVo.Core.Generated;

namespace LanviVo.Core.ViewModels;

public partial class DeviceListItemViewModel : ObservableObject
{
    public VitalApiDevice Device { get; }

    public string SerialNumber => Device.SerialNumber;
    public int Id => Device.Id;
    public string? Status => Device.Status;
    public string? ProgramPackageIds => Device.ProgramPackageIds;
    public string? ProgramId => Device.ProgramId;

    [ObservableProperty]
    private bool _isConnected;

    public DeviceListItemViewModel(VitalApiDevice device)
    {
        Device = device;
    }
}
