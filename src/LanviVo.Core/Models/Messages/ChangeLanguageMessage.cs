/*
 * Immutable record holding one culture string; records compare by value.
 */
namespace LanviVo.Core.Models.Messages;

public record ChangeLanguageMessage(string Culture);
