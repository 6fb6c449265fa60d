/*
 * Immutable record wrapping one Exception; equality compares that exception by reference.
 */
namespace LanviVo.Core.Models.Messages;

public record ErrorMessage(Exception Exception);
