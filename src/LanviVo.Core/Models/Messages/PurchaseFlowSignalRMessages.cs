/*
 * Records wrapping each purchase-flow payload; equality compares payloads by reference, not
 * contents.
 */
namespace LanviVo.Core.Models.Messages;

public record PurchaseFlowProcessingMessage(PurchaseFlowProcessingPayload Payload);

public record PurchaseFlowCompletedMessage(PurchaseFlowCompletedPayload Payload);
