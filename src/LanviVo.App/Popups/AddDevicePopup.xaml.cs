/*
 * Shows a popup for adding a device, bound to an injected view model. It moves focus between the
 * serial-number entries and clears the view model before closing.
 */
using CommunityToolkit.Maui.Views;
using LanviVo.App.Resources.Strings;
using LanviVo.Core.ViewModels;

namespace LanviVo.App.Popups;

public partial class AddDevicePopup : CommunityToolkit.Maui.Views.Popup
{
    private readonly AddDeviceViewModel _viewModel;

    public AddDevicePopup(AddDeviceViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    private void OnSerialPart1TextChanged(object? sender, TextChangedEventArgs e)
    {
        var value = e.NewTextValue ?? string.Empty;
        // Only an eight-character value with no hyphen moves focus on, so typing "ABCD1234" jumps
        // ahead while "ABCD-123" stays put.
        if (value.Length == 8 && !value.Contains('-'))
        {
            // Move focus to second part after typing 8 chars
            MainThread.BeginInvokeOnMainThread(() => SerialPart2Entry.Focus());
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Cleanup runs before CloseAsync is awaited, while the popup is still open.
        _viewModel.Cleanup();
        await CloseAsync();
    }
}
