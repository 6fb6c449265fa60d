using CommunityToolkit.Mvvm.ComponentModel;

namespace LanviVo.Core.ViewModels;

/// <summary>Пункт списка языка интерфейса на экране входа.</summary>
public sealed partial class LoginLanguageOption : ObservableObject
{
    /// <summary>
    /// Observable so the shown language name can change while the code stays fixed.
    /// </summary>
    [ObservableProperty]
    private string _title = "";

    public required string Code { get; init; }
}
