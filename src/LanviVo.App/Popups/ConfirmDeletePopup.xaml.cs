/*
 * Asks the user to confirm a deletion with the given message and records the answer in Confirmed.
 */
using CommunityToolkit.Maui.Views;

namespace LanviVo.App.Popups;

public partial class ConfirmDeletePopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Stays false unless Delete is pressed, including when the popup is closed some other way.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ConfirmDeletePopup(string message)
    {
        InitializeComponent();
        MessageLabel.Text = message;
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        Confirmed = false;
        await CloseAsync();
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        Confirmed = true;
        await CloseAsync();
    }
}
