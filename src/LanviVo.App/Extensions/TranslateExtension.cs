/*
 * Supplies localized text to XAML through a markup extension whose content is the resource key.
 * When the application resources hold a UiCultureRefreshNotifier under "UiCulture", it returns a
 * one-way binding to the notifier's Version. Whenever Version changes, ResxStringConverter
 * re-reads the string.
 */
using System.Globalization;
using System.Resources;
using Microsoft.Maui.Controls;
using LanviVo.App.Services;

namespace LanviVo.App.Extensions;

[ContentProperty(nameof(Key))]
public sealed class TranslateExtension : IMarkupExtension
{
    private static readonly ResourceManager s_resourceManager =
        new("LanviVo.App.Resources.Strings.AppStrings", typeof(TranslateExtension).Assembly);

    public string Key { get; set; } = "";

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        // A null Application.Current, or a missing or wrong-typed resource, falls through to the
        // static lookup below.
        if (Application.Current?.Resources.TryGetValue("UiCulture", out var ucObj) == true
            && ucObj is UiCultureRefreshNotifier notifier)
        {
            // resx lookup performed inside converter keyed by the 'Key' argument.
            return new Binding(
                path: nameof(UiCultureRefreshNotifier.Version),
                source: notifier,
                converter: Converters.ResxStringConverter.Instance,
                converterParameter: Key
            )
            {
                Mode = BindingMode.OneWay
            };
        }
        // Without the notifier, the text is fixed at load time in the current UI culture, and a
        // missing key shows the key itself.
        return s_resourceManager.GetString(Key, CultureInfo.CurrentUICulture) ?? Key;
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
