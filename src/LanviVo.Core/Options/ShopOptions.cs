/*
 * Sealed options class with a section-name constant and a settable base URL that starts with a
 * default.
 */
namespace LanviVo.Core.Options;

public sealed class ShopOptions
{
    public const string SectionName = "Shop";

    public string BaseUrl { get; set; } = "https://shop.example";
}
