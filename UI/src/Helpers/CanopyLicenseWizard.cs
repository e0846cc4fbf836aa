using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts;

namespace UI.Helpers;

/// <summary>
/// Canopy's license-wizard policy and coordination, kept free of shell services so the activation flow
/// can be tested as a plain policy object and an injected presentation delegate.
/// </summary>
public static class CanopyLicenseWizard
{
    /// <summary>
    /// Passed to the presentation as the trial length shown to the user.
    /// </summary>
    public const int TrialDays = 10;

    /// <summary>
    /// Shows the trial confirmation after a successful trial or beta activation that ended on the
    /// license-information step; any choice other than continuing cancels the wizard.
    /// </summary>
    public static async Task<LicenseWizardOutcome> ConfirmTrialAsync(
        LicenseWizardOutcome outcome,
        LicenseInformationStep finalStep,
        LicenseState state,
        Func<Task<TrialAlertResult>> showSuccess)
    {
        // Only a successful trial or beta activation that ended on the information step gets the
        // confirmation; every other outcome passes through unchanged.
        if (outcome == LicenseWizardOutcome.Success &&
            finalStep == LicenseInformationStep.LicenseInformation &&
            state is LicenseState.Trial or LicenseState.BetaTester)
        {
            // Closing the alert or choosing anything other than Continue turns a successful
            // activation into Cancelled.
            return await showSuccess() == TrialAlertResult.Continue
                ? LicenseWizardOutcome.Success
                : LicenseWizardOutcome.Cancelled;
        }

        return outcome;
    }

    /// <summary>
    /// Builds the wizard policy: license extension allowed, no local fallback, and a predicate that
    /// never matches.
    /// </summary>
    public static LicenseWizardPolicy CreatePolicy() =>
        new(allowLicenseExtension: true, allowLocalFallback: false, _ => false);

    /// <summary>
    /// Canopy's presentation strings, store links, and support address.
    /// </summary>
    public static LicenseWizardPresentation CreatePresentation(
        LicenseInformationWizardViewModel flow,
        Bitmap icon,
        Func<string> productKey,
        Action<string> openUrl,
        ICommand? recover = null) =>
        new(flow, icon, "Canopy", TrialDays)
        {
            SupportAddress = "support@vendor.example",
            RecoverError = recover,
            BuyLicense = new RelayCommand(() =>
                openUrl("https://store.vendor.example/app/canopy/buy-a-license?utm_content=dialog-licensewizard-buy-btn")),
            ExtendLicense = new RelayCommand(() =>
                openUrl($"https://store.vendor.example/app/canopy/extend/{Uri.EscapeDataString(productKey())}?utm_content=dialog-licensewizard-extend-btn")),
            DownloadRollback = new RelayCommand(() =>
            {
                // Without a rollback URL the command does nothing, instead of opening an empty
                // link.
                if (!string.IsNullOrWhiteSpace(flow.RollbackDownloadUrl))
                {
                    openUrl(flow.RollbackDownloadUrl);
                }
            }),
        };
}
