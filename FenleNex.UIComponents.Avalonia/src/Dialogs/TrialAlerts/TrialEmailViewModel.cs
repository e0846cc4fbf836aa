using System;
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts
{
    /// <summary>
    /// Data returned when the user dismisses the email confirmation step of the trial flow.
    /// </summary>
    public sealed record TrialEmailResult(TrialAlertResult Action, string? EmailAddress);

    /// <summary>
    /// View model for the trial email confirmation step. The email address is optional; when one
    /// is entered it must be a well-formed mailbox. Exposes commands that the caller wires to the
    /// dialog's result lifecycle.
    /// </summary>
    public partial class TrialEmailViewModel : ObservableObject
    {
        /// <summary>
        /// Each edit re-evaluates CanStartTrial and refreshes the start command, so the submit
        /// button enables and disables as the user types.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanStartTrial))]
        [NotifyCanExecuteChangedFor(nameof(StartTrialCommand))]
        private string _emailAddress = string.Empty;

        /// <summary>
        /// Returns <see langword="true"/> when no email address is entered or the entered email
        /// address is well-formed.
        /// </summary>
        public bool CanStartTrial
        {
            get
            {
                if (string.IsNullOrWhiteSpace(EmailAddress))
                {
                    return true;
                }

                return MailAddress.TryCreate(EmailAddress.Trim(), out MailAddress? parsed) &&
                       string.Equals(parsed.Address, EmailAddress.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Raised when the trial flow should close. The view code subscribes and converts the
        /// event into the awaited <see cref="TrialEmailResult"/>.
        /// </summary>
        public event EventHandler<TrialEmailResult>? CloseRequested;

        /// <summary>
        /// Submits the form: closes the dialog with <see cref="TrialAlertResult.StartTrial"/> and
        /// the entered email address, or <see langword="null"/> when none was entered.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanStartTrial))]
        private void StartTrial()
        {
            // Re-checks validity because Execute can be called directly, bypassing the CanExecute
            // gate the bound button honours.
            if (!CanStartTrial)
            {
                return;
            }

            // Blank or whitespace-only input is reported as null rather than an empty string, so
            // callers see a single "no email" value.
            string? emailValue = string.IsNullOrWhiteSpace(EmailAddress) ? null : EmailAddress.Trim();

            CloseRequested?.Invoke(this, new TrialEmailResult(TrialAlertResult.StartTrial, emailValue));
        }

        /// <summary>
        /// Walks the user back to the trial welcome dialog without removing the trial.
        /// </summary>
        [RelayCommand]
        private void GoBack()
        {
            // The email address is never passed back on this path, even when a valid one was
            // typed.
            CloseRequested?.Invoke(this, new TrialEmailResult(TrialAlertResult.GoBack, null));
        }
    }
}
