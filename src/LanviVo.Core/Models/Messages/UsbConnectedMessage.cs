/*
 * Immutable record holding one disk name string; instances compare by value.
 */
namespace LanviVo.Core.Models.Messages;

public record UsbConnectedMessage(string DiskName);
