/*
 * Supplies the data template that displays a LicenseWizardPresentation, building its view through
 * CreateLicenseWizardPresentationView.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
    private static IDataTemplate CreateLicenseWizardPresentationTemplate()
    {
        // The lambda ignores the presentation object and its scope, so the view it builds does not
        // depend on which presentation instance is shown.
        return new FuncDataTemplate<LicenseWizardPresentation>(
            (presentation, scope) => CreateLicenseWizardPresentationView());
    }
}
