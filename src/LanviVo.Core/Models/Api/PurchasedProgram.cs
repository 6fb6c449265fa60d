namespace LanviVo.Core.Models.Api;

/// <summary>
/// Represents a purchased program with details about the purchase.
/// </summary>
public record PurchasedProgram(
    int ProgramId,
    string ProgramName,
    bool IsPurchased,
    DateTime? PurchaseDate,
    string PurchaseUrl
);
