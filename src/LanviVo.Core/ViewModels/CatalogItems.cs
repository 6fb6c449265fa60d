/*
 * Models rows of a catalog list for data binding: a group header holding a category, a cart entry
 * with a combined display name, and an observable program row. The row's purchase, package and
 * cart flags feed three derived booleans that the view can use to decide which actions to show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models;

namespace LanviVo.Core.ViewModels;

public sealed class CatalogGroupHeader
{
    public string Category { get; init; } = string.Empty;
}

public sealed record CartItem(int ProgramDbId, string Name, string Price, string DurationText)
{
    /// <summary>
    /// The duration is appended in parentheses only when it is non-null; for example, Name "Yoga"
    /// with DurationText "30 min" gives "Yoga (30 min)".
    /// </summary>
    public string DisplayName => DurationText != null ? $"{Name} ({DurationText})" : Name;
}

public partial class CatalogProgramItem : ObservableObject
{
    public int Id { get; init; }
    public int ProgramId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string SubCategory { get; init; }
    public string Price { get; init; }
    public int TotalSecond { get; init; }
    public string DurationText { get; init; }

    /// <summary>
    /// Each flag lists the derived properties that read it, so setting the flag also raises change
    /// notifications for them. A new derived property must be added to these lists or bindings will
    /// not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddToPackage))]
    [NotifyPropertyChangedFor(nameof(ShowAddToCart))]
    [NotifyPropertyChangedFor(nameof(ShowInCart))]
    private bool _isPurchased;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddToPackage))]
    private bool _isInPackage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAddToCart))]
    [NotifyPropertyChangedFor(nameof(ShowInCart))]
    private bool _isInCart;

    public bool CanAddToPackage => IsPurchased && !IsInPackage;
    public bool ShowAddToCart => !IsPurchased && !IsInCart;
    /// <summary>
    /// A purchased item shows neither cart state, whatever IsInCart holds.
    /// </summary>
    public bool ShowInCart => !IsPurchased && IsInCart;
}
