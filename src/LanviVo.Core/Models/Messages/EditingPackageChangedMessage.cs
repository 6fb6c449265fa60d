namespace LanviVo.Core.Models.Messages;

/// <summary>
/// Program package edit panel tells Programs to refresh card highlights.
/// </summary>
public record EditingPackageChangedMessage(IReadOnlySet<int> ProgramIds);
