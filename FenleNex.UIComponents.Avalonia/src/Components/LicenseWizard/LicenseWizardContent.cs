using Avalonia.Controls;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

/// <summary>
/// Content of the license wizard that asks its host to open the trial activation page or to quit;
/// the hosting <see cref="LicenseInformationWizard"/> forwards both.
/// </summary>
public class LicenseWizardContent : UserControl
{
    public event EventHandler? OpenTrialActivationPage;

    public event EventHandler? QuitFromApplicationCommand;

    protected void RequestTrialActivationPage() => OpenTrialActivationPage?.Invoke(this, EventArgs.Empty);

    protected void RequestQuit() => QuitFromApplicationCommand?.Invoke(this, EventArgs.Empty);
}
