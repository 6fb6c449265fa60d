using CommunityToolkit.Mvvm.Messaging;

namespace LanviVo.Core.Models.Messages;

/// <summary>
/// A null DeviceId means no device is selected.
/// </summary>
public record SelectedDeviceChangedMessage(int? DeviceId);

/// <summary>
/// Carries the device the package was uploaded to.
/// </summary>
public record PackageUploadedMessage(int DeviceId);
