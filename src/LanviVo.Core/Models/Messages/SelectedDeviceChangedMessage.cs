/*
 * Message carrying the selected device's id, which may be null.
 */
namespace LanviVo.Core.Models.Messages;

public record SelectedDeviceChangedMessage(int? DeviceId);
