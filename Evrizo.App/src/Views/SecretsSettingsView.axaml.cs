using Avalonia.Controls;
using Evrizo.App.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Evrizo.App.Views;

/// <summary>
/// Code-behind for the SecretsSettingsView XAML file.
/// Binds the list of stored secrets and the add-form fields in the XAML.
/// </summary>
public partial class SecretsSettingsView : ReactiveUserControl<SecretsSettingsViewModel>
{
	public SecretsSettingsView()
	{
		InitializeComponent();

		// Registering activation, even empty, lets an activatable view model run its own
		// activation hooks.
		this.WhenActivated((Action<IDisposable> disposables) =>
		{
		});
	}
}
