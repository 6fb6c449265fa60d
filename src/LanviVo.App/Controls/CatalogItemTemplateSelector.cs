/*
 * Picks a row template for a catalog list: CatalogGroupHeader items get HeaderTemplate, and every
 * other item, including null, gets ItemTemplate.
 */
using Microsoft.Maui.Controls;
using LanviVo.Core.ViewModels;

namespace LanviVo.App.Controls;

public sealed class CatalogItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? HeaderTemplate { get; set; }
    public DataTemplate? ItemTemplate { get; set; }

    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
    {
        return item is CatalogGroupHeader ? HeaderTemplate : ItemTemplate;
    }
}
