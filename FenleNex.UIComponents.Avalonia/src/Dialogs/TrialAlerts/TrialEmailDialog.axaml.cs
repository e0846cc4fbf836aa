/*
 * Shows a modal window for entering an email address, backed by a view model that is also its data
 * context. ShowAsync builds the dialog through Create, shows it over an owner and returns the
 * result the view model passes back through CloseRequested, or a Dismissed result when the window
 * closes without one. Both event handlers are detached once the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts
{
    public partial class TrialEmailDialog : Window
    {
        public TrialEmailViewModel ViewModel { get; }

        public TrialEmailDialog()
        {
            ViewModel = new TrialEmailViewModel();
            DataContext = ViewModel;
            InitializeComponent();

            ViewModel.CloseRequested += OnCloseRequested;
            Closed += OnClosed;
        }

        public static TrialEmailDialog Create(string? emailAddress = null)
        {
            // The nested initializer sets EmailAddress on the view model the constructor already
            // made; a null address becomes an empty string.
            var dialog = new TrialEmailDialog
            {
                ViewModel =
                {
                    EmailAddress = emailAddress ?? string.Empty
                }
            };

            return dialog;
        }

        public static async Task<TrialEmailResult> ShowAsync(Window owner, string? emailAddress = null)
        {
            ArgumentNullException.ThrowIfNull(owner);

            var dialog = Create(emailAddress);
            // A close with no result, such as from the title bar, yields null here, so Dismissed
            // is substituted.
            return await dialog.ShowDialog<TrialEmailResult>(owner) ??
                   new TrialEmailResult(TrialAlertResult.Dismissed, null);
        }

        protected override void OnOpened(EventArgs args)
        {
            base.OnOpened(args);
            // Focus is set once the window is open, so typing goes straight to the email field.
            EmailInput.Focus();
        }

        private void OnCloseRequested(object? sender, TrialEmailResult result)
        {
            Close(result);
        }

        private void OnClosed(object? sender, EventArgs args)
        {
            ViewModel.CloseRequested -= OnCloseRequested;
            Closed -= OnClosed;
        }
    }
}
