/*
 * Builds a modal alert with localized title and description, a primary Retry button and a
 * secondary Quit button, each bound to a TrialAlertResult value, plus the shared trial-alert
 * stylesheet. ShowAsync builds a fresh dialog with Create and shows it over an owner window.
 */
using Avalonia.Controls;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts;

public static class LicenseConnectionDialog
{
    public static AlertDialog.AlertDialog Create()
    {
        // Each button carries its TrialAlertResult, which ShowDialog hands back when that button
        // is clicked.
        var dialog = AlertDialog.AlertDialog.Create(
            Localized.LicenseConnectionTitle,
            Localized.LicenseConnectionDescription)
            .WithButtonWithReturnValue(
                AlertButtonStyle.Primary,
                Localized.LicenseConnectionRetry,
                TrialAlertResult.Retry)
            .WithButtonWithReturnValue(
                AlertButtonStyle.Secondary,
                Localized.TrialAlertQuit,
                TrialAlertResult.Quit);

        // The stylesheet is added to this dialog's own Styles, so its rules reach only this
        // dialog's visual tree.
        dialog.Styles.Add(new global::Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://FenleNex.UIComponents.Avalonia/"))
        {
            Source = new System.Uri("avares://FenleNex.UIComponents.Avalonia/Dialogs/TrialAlerts/TrialAlertStyles.axaml")
        });

        return dialog;
    }

    /// <summary>
    /// Shows the dialog owned by <paramref name="owner"/> and returns the <see cref="TrialAlertResult"/>
    /// selected by the user. No <see cref="ITrialAlertActions"/> are invoked.
    /// </summary>
    public static Task<TrialAlertResult> ShowAsync(Window owner)
    {
        // A null owner throws here, before any dialog is built.
        ArgumentNullException.ThrowIfNull(owner);
        return Create().ShowDialog<TrialAlertResult>(owner);
    }
}
