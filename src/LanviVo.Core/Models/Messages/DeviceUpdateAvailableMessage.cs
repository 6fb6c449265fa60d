/*
 * Immutable record holding one serial-number string; instances compare by value.
 */
namespace LanviVo.Core.Models.Messages;

public record DeviceUpdateAvailableMessage(string SerialNumber);
