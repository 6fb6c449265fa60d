/*
 * An immutable message that carries one device id; as a record, two messages with the same id
 * compare equal.
 */
namespace LanviVo.Core.Models.Messages;

public record PackageUploadedMessage(int DeviceId);
