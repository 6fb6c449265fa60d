/*
 * Options for filtering program lists: all, purchased or available ones.
 */
namespace LanviVo.Core.Models.Enums;

public enum ProgramStatusFilter
{
    All,
    Purchased,
    Available
}
