/*
 * Immutable record holding one culture string, a separate type from the change-language record.
 */
namespace LanviVo.Core.Models.Messages;

public record RefreshLanguageMessage(string Culture);
