/*
 * Builds the page from its XAML markup through InitializeComponent and adds no behaviour of its
 * own.
 */
namespace LanviVo.App;

public partial class MainPage : Microsoft.Maui.Controls.ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
