/*
 * Avalonia user control whose layout is built from its XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia;

namespace UI.Views;

public partial class GeneralSettingsView : UserControl
{
	public GeneralSettingsView()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
