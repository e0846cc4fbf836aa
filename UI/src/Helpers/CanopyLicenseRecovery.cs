using Localization;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts;
using UILocalized = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;

namespace UI.Helpers;

/// <summary>
/// License-operation response policy, kept free of shell services so its branching is directly
/// testable.
/// </summary>
public static class CanopyLicenseRecovery
{
    /// <summary>
    /// Runs the recovery choice selected on the connection prompt: quits, or schedules a retry that
    /// only runs while the caller is still current.
    /// </summary>
    public static void HandleConnectionResult(
        TrialAlertResult result,
        Action<Action> schedule,
        Func<bool> isCurrent,
        Action retry,
        Action quit)
    {
        // A stale prompt must neither quit nor retry, so the currency check comes before acting on
        // the result.
        if (!isCurrent())
        {
            return;
        }
        if (result == TrialAlertResult.Quit)
        {
            quit();
        }
        else if (result == TrialAlertResult.StartTrial)
        {
            // The retry is deferred, and the caller may have gone stale in the meantime, so
            // currency is checked again when it runs.
            schedule(() =>
            {
                if (isCurrent())
                {
                    retry();
                }
            });
        }
    }

    // Resolves against the app's own Localized catalog.
    private static string Text(string key) => Localized.ResourceManager.GetString(key, Localized.Culture)!;

    /// <summary>
    /// Builds the dialog for a failed license operation: the connection dialog for an expired license
    /// extension, otherwise an error alert with license-management links when no activations are left.
    /// </summary>
    public static AlertDialog CreateDialog(LicenseWizardError error, LicenseInformation info, Action<string> openUrl, Func<bool> isCurrent)
    {
        // Only an expired extension during activation or rule validation gets the connection
        // dialog; every other error falls through to the generic alert.
        if (error.LicenseError == LicenseError.LicenseExtensionExpired &&
            error.Operation is LicenseWizardOperation.Activation or LicenseWizardOperation.RuleValidation)
        {
            return LicenseConnectionDialog.Create();
        }

        // A blank or whitespace description falls back to the generic failure text.
        var dialog = AlertDialog.Create(
            UILocalized.ActivateLicenseAlertError,
            string.IsNullOrWhiteSpace(error.Description) ? UILocalized.LicenseOperationFailed : error.Description);
        // The hub rejected the activation; its management pages are the recovery path.
        var activationKey = error.ActivationKey ?? info.ProductKey;
        // Management links need a key. The error's own key wins, and the license's product key is
        // the fallback.
        if (error.LicenseError == LicenseError.NoMoreActivationsLeft && !string.IsNullOrWhiteSpace(activationKey))
        {
            // Escaped once here so both link closures embed the same URL-safe key.
            var key = Uri.EscapeDataString(activationKey);
            dialog.WithSecondaryButton(
                Text("LicenseManageLicense"),
                () =>
                {
                    // Each click re-checks currency, since the dialog can outlive the flow that
                    // created it.
                    if (isCurrent())
                    {
                        openUrl($"https://store.vendor.example/app/canopy/manage/{key}");
                    }
                },
                false);
            dialog.WithSecondaryButton(
                UILocalized.LicenseSettingsButtonAddActivations,
                () =>
                {
                    if (isCurrent())
                    {
                        openUrl($"https://store.vendor.example/app/canopy/add-activations/{key}?utm_content=no-activations-left");
                    }
                },
                false);
        }

        // OK is always added, so every dialog can be dismissed even when no links are shown.
        return dialog.WithPrimaryButton(Localized.ButtonOk);
    }
}
