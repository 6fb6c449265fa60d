/*
 * Immutable record holding one integer device id; instances compare by value.
 */
namespace LanviVo.Core.Models.Messages;

public record NavigateToDeviceMessage(int DeviceId);
