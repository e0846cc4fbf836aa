/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard
{
	public partial class WizardActivationView : UserControl
	{
		public WizardActivationView()
		{
			// Must run before any named child control is used.
			InitializeComponent(true);
		}
	}
}
