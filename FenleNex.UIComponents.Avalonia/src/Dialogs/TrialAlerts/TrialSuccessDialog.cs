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
    /// Dialog shown right after a trial license has been successfully issued.
    /// </summary>
    public static class TrialSuccessDialog
    {
        /// <summary>
        /// Creates the dialog content reporting that the trial license was issued for the given
        /// number of days.
        /// </summary>
        /// <param name="trialDays">Trial duration in days; renders inside the message body.</param>
        /// <param name="supportEmailAddress">The mailbox to mention as the support contact.</param>
        public static AlertDialog.AlertDialog Create(int trialDays, string supportEmailAddress)
        {
            // Zero or negative day counts throw, so the message never reports a trial of 0 days.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(trialDays);
            ArgumentException.ThrowIfNullOrWhiteSpace(supportEmailAddress);

            // Placeholder 0 is the day count and 1 is the trimmed support address; with a single
            // Continue button, the only result a button click yields is Continue.
            AlertDialog.AlertDialog dialog = AlertDialog.AlertDialog.Create(
                    Localized.TrialSuccessTitle,
                    string.Format(Localized.TrialSuccessDescription, trialDays, supportEmailAddress.Trim()))
                .WithButtonWithReturnValue(AlertButtonStyle.Primary, Localized.TrialSuccessContinue, TrialAlertResult.Continue);

            // Same style resource as the other trial dialogs, so all three share one look.
            dialog.Styles.Add(new StyleInclude(new Uri("avares://FenleNex.UIComponents.Avalonia/"))
            {
                Source = new Uri("avares://FenleNex.UIComponents.Avalonia/Dialogs/TrialAlerts/TrialAlertStyles.axaml")
            });

            return dialog;
        }

        /// <summary>
        /// Creates and immediately shows the success dialog; awaiting the task returns the user's
        /// choice.
        /// </summary>
        public static Task<TrialAlertResult> ShowAsync(int trialDays, string supportEmailAddress, Window owner)
        {
            // The owner is required because the dialog is shown modally over it and the returned
            // task completes when it closes.
            ArgumentNullException.ThrowIfNull(owner);

            return Create(trialDays, supportEmailAddress).ShowDialog<TrialAlertResult>(owner);
        }
    }
}
