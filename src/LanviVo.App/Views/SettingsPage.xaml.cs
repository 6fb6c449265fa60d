/*
 * Builds the settings page and uses the injected view model as its binding context.
 */
using Microsoft.Maui.Controls;
using LanviVo.Core.ViewModels;
namespace LanviVo.App.Views;

public partial class SettingsPage : ContentPage
{
	public SettingsPage(SettingsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
