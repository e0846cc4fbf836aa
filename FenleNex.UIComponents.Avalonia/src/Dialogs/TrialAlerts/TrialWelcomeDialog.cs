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
    /// Welcome dialog offering a free trial as the primary action plus activate, buy and quit options.
    /// </summary>
    public static class TrialWelcomeDialog
    {
        /// <summary>
        /// Creates the welcome dialog content: title, descriptive body and the four call-to-action
        /// buttons the trial flow branches on.
        /// </summary>
        /// <param name="applicationName">The product display name that should appear in the message body.</param>
        /// <param name="trialDays">Trial duration in days; rendered in the primary action label and the message body.</param>
        public static AlertDialog.AlertDialog Create(string applicationName, int trialDays)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);
            // The count appears in both the button label and the body, so a non-positive value is
            // rejected before either is formatted.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(trialDays);

            // Argument order differs from the expired dialog: here placeholder 0 is the day count
            // and 1 the application name; the localized text must match this order.
            AlertDialog.AlertDialog dialog = AlertDialog.AlertDialog.Create(
                    Localized.TrialWelcomeTitle,
                    string.Format(Localized.TrialWelcomeDescription, trialDays, applicationName))
                .WithButtonWithReturnValue(AlertButtonStyle.Primary, string.Format(Localized.TrialWelcomeStartTrial, trialDays), TrialAlertResult.StartTrial)
                .WithButtonWithReturnValue(AlertButtonStyle.Secondary, Localized.TrialAlertActivate, TrialAlertResult.ActivateLicense)
                .WithButtonWithReturnValue(AlertButtonStyle.Secondary, Localized.TrialAlertBuyLicense, TrialAlertResult.BuyLicense)
                .WithButtonWithReturnValue(AlertButtonStyle.Tertiary, Localized.TrialAlertQuit, TrialAlertResult.Quit);

            // Same style resource as the other trial dialogs, added per instance so the returned
            // dialog is styled without further setup.
            dialog.Styles.Add(new StyleInclude(new Uri("avares://FenleNex.UIComponents.Avalonia/"))
            {
                Source = new Uri("avares://FenleNex.UIComponents.Avalonia/Dialogs/TrialAlerts/TrialAlertStyles.axaml")
            });

            return dialog;
        }

        /// <summary>
        /// Creates and immediately shows the welcome dialog; awaiting the task returns the user's
        /// choice.
        /// </summary>
        public static Task<TrialAlertResult> ShowAsync(string applicationName, int trialDays, Window owner)
        {
            // Owner is checked first; the remaining arguments are validated inside Create before
            // the dialog is shown.
            ArgumentNullException.ThrowIfNull(owner);

            return Create(applicationName, trialDays).ShowDialog<TrialAlertResult>(owner);
        }
    }
}
