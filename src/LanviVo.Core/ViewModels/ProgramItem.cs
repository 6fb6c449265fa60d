namespace LanviVo.Core.ViewModels
{
    /// <summary>
    /// Immutable program list item.
    /// </summary>
    public record ProgramItem(int Id, string Name, string Category);
}
