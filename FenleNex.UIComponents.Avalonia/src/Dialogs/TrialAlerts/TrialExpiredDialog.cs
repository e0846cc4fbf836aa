using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts
{
    /// <summary>
    /// Dialog shown when a trial that the user previously started has already expired.
    /// </summary>
    public static class TrialExpiredDialog
    {
        /// <summary>
        /// Creates the dialog content for the expired-trial state.
        /// </summary>
        /// <param name="applicationName">The product display name that should appear in the message body.</param>
        /// <param name="supportEmailAddress">The mailbox to address support requests to.</param>
        public static AlertDialog.AlertDialog Create(string applicationName, string supportEmailAddress)
        {
            // Both values are formatted into the message body, so blank text would render an
            // incomplete sentence; whitespace-only input throws as well as null.
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);
            ArgumentException.ThrowIfNullOrWhiteSpace(supportEmailAddress);

            // The format string takes the application name as placeholder 0 and the trimmed
            // support address as 1; the localized text must keep that order. No StartTrial button
            // is offered here, so an expired trial can only lead to activating, buying or
            // quitting.
            AlertDialog.AlertDialog dialog = AlertDialog.AlertDialog.Create(
                    Localized.TrialExpiredTitle,
                    string.Format(Localized.TrialExpiredDescription, applicationName, supportEmailAddress.Trim()))
                .WithButtonWithReturnValue(AlertButtonStyle.Primary, Localized.TrialAlertActivate, TrialAlertResult.ActivateLicense)
                .WithButtonWithReturnValue(AlertButtonStyle.Secondary, Localized.TrialAlertBuyLicense, TrialAlertResult.BuyLicense)
                .WithButtonWithReturnValue(AlertButtonStyle.Tertiary, Localized.TrialAlertQuit, TrialAlertResult.Quit);

            // The styles are attached to each created dialog instance, so Create alone yields a
            // fully styled dialog and callers need no extra setup.
            dialog.Styles.Add(new StyleInclude(new Uri("avares://FenleNex.UIComponents.Avalonia/"))
            {
                Source = new Uri("avares://FenleNex.UIComponents.Avalonia/Dialogs/TrialAlerts/TrialAlertStyles.axaml")
            });

            return dialog;
        }

        /// <summary>
        /// Creates and immediately shows the expired-trial dialog; awaiting the task returns the
        /// user's choice.
        /// </summary>
        public static Task<TrialAlertResult> ShowAsync(string applicationName, string supportEmailAddress, Window owner)
        {
            // Arguments are checked before anything is built, so a missing owner fails without
            // constructing a dialog.
            ArgumentNullException.ThrowIfNull(owner);

            return Create(applicationName, supportEmailAddress).ShowDialog<TrialAlertResult>(owner);
        }
    }
}
