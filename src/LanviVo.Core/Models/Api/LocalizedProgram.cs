/*
 * Immutable positional record holding one catalog program's ids, price, category ids and names,
 * product name and a total-seconds count.
 */
namespace LanviVo.Core.Models.Api;

public record LocalizedProgram(
    int Id,
    int ProgramId,
    int VersionId,
    double Price,
    string MainCategoryId,
    string CategoryId,
    string SubCategoryId,
    string HashString,
    string DescId,
    int TotalSecond,
    string MainCategoryName,
    string CategoryName,
    string SubCategoryName,
    string ProductName
);
