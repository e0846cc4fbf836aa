/*
 * Builds the trial-email step of the license wizard in code. It returns a bordered grid with two
 * overlapping children: an email form and a progress row. Their visibility is bound to opposite
 * values of TrialEmail.IsSubmitting, so exactly one shows at a time. Every binding is a path
 * string resolved against the inherited DataContext. That context must expose TrialEmail
 * (EmailAddress, IsSubmitting, SubmitCommand, CancelCommand) along with TrialEmailMessage,
 * TrialEmailError and TrialEmailProgressText. The method is static and keeps no state, so each
 * call returns a new, independent control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using FenleNex.UpdateController.Avalonia.RepositoryToRelease;
using FenleNex.UpdateController;
using FenleNex.LicenseController;
using Avalonia.Automation;
using FenleNex.Update;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard
{
    public partial class LicenseInformationWizard : ContentControl
    {
        private static Control BuildTrialEmailView()
        {
            var container = new Border();
            // Appearance comes from style selectors that match class names such as AlertContainer,
            // so renaming any class string here drops that styling.
            container.Classes.Add("AlertContainer");

            // The grid has no row or column definitions, so the form and the progress row share
            // one cell and overlap; their bindings alone decide which one is visible.
            var root = new Grid();
            container.Child = root;

            // Form shown while no request is running
            var form = new StackPanel
            {
                Width = 228d,
                Spacing = 20d
            };
            // The leading "!" negates the bound value, so the form is hidden exactly while a
            // submit is running.
            form.Bind(Visual.IsVisibleProperty, new Binding("!TrialEmail.IsSubmitting"));
            root.Children.Add(form);

            var content = new DockPanel();
            content.Classes.Add("AlertContent");
            form.Children.Add(content);

            var texts = new StackPanel { Spacing = 12d };
            content.Children.Add(texts);

            var title = new TextBlock { Text = Localized.TrialEmailTitle };
            title.Classes.Add("AlertTitle");
            texts.Children.Add(title);

            var message = new TextBlock();
            message.Bind(TextBlock.TextProperty, new Binding("TrialEmailMessage"));
            message.Classes.Add("AlertMessage");
            texts.Children.Add(message);

            var emailPanel = new StackPanel { Spacing = 8d };
            texts.Children.Add(emailPanel);

            var emailLabel = new TextBlock
            {
                Text = Localized.TrialEmailAddressLabel,
                FontSize = 12d,
                FontWeight = FontWeight.Medium,
                LineHeight = 16d,
                Foreground = new ImmutableSolidColorBrush(0xFFE8E8ED)
            };
            emailPanel.Children.Add(emailLabel);

            var emailInput = new TextBox();
            emailInput.Classes.Add("TrialEmailInput");
            // TwoWay mode writes each edit back to TrialEmail.EmailAddress, so the submit command
            // reads the typed text from the view model rather than from this control.
            emailInput.Bind(TextBox.TextProperty, new Binding("TrialEmail.EmailAddress") { Mode = BindingMode.TwoWay });
            // Disables input whenever a submit is running.
            emailInput.Bind(InputElement.IsEnabledProperty, new Binding("!TrialEmail.IsSubmitting"));
            AutomationProperties.SetName(emailInput, Localized.TrialEmailAddressLabel);
            emailInput.PlaceholderText = Localized.TrialEmailPlaceholder;
            emailPanel.Children.Add(emailInput);

            var error = new TextBlock();
            error.Bind(TextBlock.TextProperty, new Binding("TrialEmailError"));
            error.TextWrapping = TextWrapping.Wrap;
            error.Classes.Add("AlertMessage");
            // IsNotNull shows the error line only when TrialEmailError holds a value; setting it
            // to null hides it.
            error.Bind(Visual.IsVisibleProperty, new Binding("TrialEmailError") { Converter = ObjectConverters.IsNotNull });
            emailPanel.Children.Add(error);

            var buttons = new StackPanel { Spacing = 6d };
            form.Children.Add(buttons);

            var startTrial = new Button();
            startTrial.Bind(Button.CommandProperty, new Binding("TrialEmail.SubmitCommand"));
            startTrial.Classes.Add("AlertButton");
            startTrial.Classes.Add("AlertPrimary");
            startTrial.Content = Localized.TrialEmailStartTrial;
            // IsDefault lets Enter trigger the submit command from anywhere in the form.
            startTrial.IsDefault = true;
            buttons.Children.Add(startTrial);

            var goBack = new Button();
            goBack.Bind(Button.CommandProperty, new Binding("TrialEmail.CancelCommand"));
            goBack.Classes.Add("AlertButton");
            goBack.Classes.Add("AlertSecondary");
            goBack.Content = Localized.TrialEmailGoBack;
            // IsCancel makes Escape run the cancel command.
            goBack.IsCancel = true;
            buttons.Children.Add(goBack);

            // Progress shown while the request is running
            var progress = new Grid();
            progress.Bind(Visual.IsVisibleProperty, new Binding("TrialEmail.IsSubmitting"));
            // The 228 width matches the form width.
            progress.Width = 228d;
            progress.Height = 64d;
            root.Children.Add(progress);

            var progressContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            progress.Children.Add(progressContent);

            // The spinner colour has the same RGB as the label brush but a lower alpha byte, so it
            // draws partly translucent.
            var spinner = new Spinner.Spinner
            {
                SpinnerSize = 14d,
                SpinnerColor = new ImmutableSolidColorBrush(0xB3E8E8ED)
            };
            // Bound to the same flag as the grid around it.
            spinner.Bind(Spinner.Spinner.SpinnerIsVisibleProperty, new Binding("TrialEmail.IsSubmitting"));
            progressContent.Children.Add(spinner);

            var status = new TextBlock();
            status.Bind(TextBlock.TextProperty, new Binding("TrialEmailProgressText"));
            status.Classes.Add("AlertMessage");
            status.FontSize = 12d;
            status.VerticalAlignment = VerticalAlignment.Center;
            // Polite live setting lets screen readers announce changes to the progress text
            // without interrupting current speech.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            progressContent.Children.Add(status);

            // Callers receive only the outer Border; the inner controls have no names and are
            // reached only through their bindings.
            return container;
        }
    }
}
