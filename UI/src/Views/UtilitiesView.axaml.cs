/*
 * Avalonia user control whose visual content is built from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Sentry;
using UI.Controls;
using UI.ViewModels;

namespace UI.Views;

public partial class UtilitiesView : UserControl
{
	public UtilitiesView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Populates this instance's controls from the markup associated with this class.
	/// </summary>
	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
