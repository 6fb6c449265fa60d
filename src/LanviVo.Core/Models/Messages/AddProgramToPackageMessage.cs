namespace LanviVo.Core.Models.Messages;

/// <summary>
/// Program package edit panel asks Programs to add a program; carries catalog metadata.
/// </summary>
public record AddProgramToPackageMessage(int ProgramId, string Name, string Category);
