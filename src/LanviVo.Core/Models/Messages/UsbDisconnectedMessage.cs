/*
 * Immutable record holding one disk name string; instances compare by value.
 */
namespace LanviVo.Core.Models.Messages;

public record UsbDisconnectedMessage(string DiskName);
