/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using UI.Controls;
using UI.ViewModels;

namespace UI.Views;

public partial class CollectionsView : UserControl
{
	public CollectionsView()
	{
		// Loads the paired XAML; named child controls exist only after this call.
		InitializeComponent();
	}
}
