/*
 * Hosts the dashboard view model as the page's binding context. It builds the cart row template in
 * code and keeps the editing programs list scrolled to its newest entry. The constructor
 * subscribes to the view model's EditingPrograms collection, OnDisappearing detaches that handler
 * and OnAppearing re-attaches it before refreshing the user display and devices.
 */
using System.Collections.Specialized;
using LanviVo.Core.ViewModels;

namespace LanviVo.App.Views;

public partial class DashboardPage : ContentPage
{
    private readonly DashboardViewModel _viewModel;

    public DashboardPage(DashboardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
        CartItemsList.ItemTemplate = CreateCartItemTemplate();
        _viewModel.PackagePanel.EditingPrograms.CollectionChanged += OnEditingProgramsChanged;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Re-attached after OnDisappearing detached it; removing first keeps a single subscription.
        _viewModel.PackagePanel.EditingPrograms.CollectionChanged -= OnEditingProgramsChanged;
        _viewModel.PackagePanel.EditingPrograms.CollectionChanged += OnEditingProgramsChanged;
        _viewModel.RefreshUserDisplay();
        // The user display is refreshed first, and the page then awaits the device refresh
        // command.
        await _viewModel.RefreshDevicesCommand.ExecuteAsync(null);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _viewModel.PackagePanel.EditingPrograms.CollectionChanged -= OnEditingProgramsChanged;
    }

    private void OnEditingProgramsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions trigger a scroll, so removals, moves and resets are ignored. An Add whose
        // NewItems is null still passes, because a null Count does not equal zero.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems?.Count == 0)
            return;

        // The target is the collection's last item, not the added one, so an insert in the middle
        // still scrolls to the end.
        var lastItem = _viewModel.PackagePanel.EditingPrograms.LastOrDefault();
        if (lastItem is null)
            return;

        // ScrollTo is run through the main thread dispatcher, whichever thread raised the change.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            EditingProgramsList.ScrollTo(lastItem, position: ScrollToPosition.End, animate: true);
        });
    }

    /// <summary>
    /// Each row is a three-column grid where the name takes the remaining width and the price and
    /// remove button size to their content.
    /// </summary>
    private static DataTemplate CreateCartItemTemplate() => new(() =>
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            Padding = new Thickness(0, 6)
        };

        var nameLabel = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(CartItem.DisplayName)));
        grid.Add(nameLabel, 0);

        var priceLabel = new Label
        {
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(8, 0)
        };
        priceLabel.SetBinding(Label.TextProperty, new Binding(nameof(CartItem.Price)));
        // The price uses Gray500 in the light theme and Gray400 in the dark theme, both taken from
        // app resources.
        priceLabel.SetAppThemeColor(Label.TextColorProperty, GetColorResource("Gray500")!, GetColorResource("Gray400")!);
        grid.Add(priceLabel, 1);

        var removeButton = new ImageButton
        {
            Source = ImageSource.FromFile("x.png"),
            Padding = new Thickness(14),
            WidthRequest = 28,
            HeightRequest = 28,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        // A row's binding context is its CartItem, so the command is found through the ancestor
        // ContentPage's BindingContext. The "." binding passes the row's item as the parameter.
        removeButton.SetBinding(ImageButton.CommandProperty, new Binding(
            "BindingContext.ProgramCatalog.RemoveFromCartCommand",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
        removeButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
        grid.Add(removeButton, 2);

        return grid;
    });

    /// <summary>
    /// Yields null when there is no current Application, the key is absent, or the resource is not
    /// a Color.
    /// </summary>
    private static Color? GetColorResource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Color : null;
}
