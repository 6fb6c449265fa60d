namespace LanviVo.Core.Models.Messages;

/// <summary>
/// Sent when a purchase is completed (e.g. from in-app browser), so the app can refresh subscription data.
/// </summary>
public record PurchaseCompletedMessage(string ProgramId);
