/*
 * Builds the license wizard's trial registration form in code: a title, three text inputs each
 * followed by an error line, and OK and Cancel buttons. Most texts, the busy state and both
 * commands come from bindings resolved against the DataContext the returned tree inherits. The
 * helper methods each create or wire one piece, and the static builder stacks them into a fixed
 * 360-wide column wrapped in a styled border.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
    private static Control BuildTrialRegistrationForm()
    {
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("AlertTitle");

        var firstNameInput = CreateInput("ViewModel.FirstName");
        BindLabel(firstNameInput, "FirstNameLabel");

        var lastNameInput = CreateInput("ViewModel.LastName");
        BindLabel(lastNameInput, "LastNameLabel");

        var emailInput = CreateInput("ViewModel.EmailAddress");
        // Unlike the name fields, the email placeholder and automation name are read once from
        // Localized when the form is built rather than bound.
        emailInput.PlaceholderText = Localized.TrialEmailAddressLabel;
        AutomationProperties.SetName(emailInput, Localized.TrialEmailAddressLabel);

        var fields = new StackPanel { Spacing = 8d };
        // The leading ! negates the bound value, so all three inputs are disabled while
        // ViewModel.IsBusy is true; the buttons sit outside this panel and are not affected.
        fields.Bind(InputElement.IsEnabledProperty, new Binding("!ViewModel.IsBusy"));
        fields.Children.Add(firstNameInput);
        fields.Children.Add(CreateErrorMessage("FirstNameError"));
        fields.Children.Add(lastNameInput);
        fields.Children.Add(CreateErrorMessage("LastNameError"));
        fields.Children.Add(emailInput);
        fields.Children.Add(CreateErrorMessage("EmailAddressError"));

        var contentStack = new StackPanel { Spacing = 12d };
        contentStack.Children.Add(title);
        contentStack.Children.Add(fields);

        var content = new DockPanel();
        content.Classes.Add("AlertContent");
        content.Children.Add(contentStack);

        // IsDefault lets Enter press this button, as IsCancel below lets Escape press Cancel, each
        // running its bound command.
        var okButton = new Button
        {
            Content = Localized.ButtonOk,
            IsDefault = true
        };
        okButton.Bind(Button.CommandProperty, new Binding("ViewModel.SubmitCommand"));
        okButton.Classes.Add("AlertButton");
        okButton.Classes.Add("AlertPrimary");

        var cancelButton = new Button
        {
            Content = Localized.ActivateLicenseAlertCancel,
            IsCancel = true
        };
        cancelButton.Bind(Button.CommandProperty, new Binding("ViewModel.CancelCommand"));
        cancelButton.Classes.Add("AlertButton");
        cancelButton.Classes.Add("AlertSecondary");

        var buttons = new StackPanel { Spacing = 6d };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);

        var layout = new StackPanel
        {
            Width = 360d,
            Spacing = 20d
        };
        layout.Children.Add(content);
        layout.Children.Add(buttons);

        var container = new Border { Child = layout };
        container.Classes.Add("AlertContainer");
        return container;
    }

    private static TextBox CreateInput(string textPath)
    {
        var input = new TextBox();
        input.Classes.Add("TrialEmailInput");
        // TwoWay writes each edit back to the view model property at textPath; every input, name
        // fields included, shares the TrialEmailInput style class.
        input.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
        return input;
    }

    private static void BindLabel(TextBox input, string labelPath)
    {
        input.Bind(TextBox.PlaceholderTextProperty, new Binding(labelPath));
        input.Bind(AutomationProperties.NameProperty, new Binding(labelPath));
    }

    private static TextBlock CreateErrorMessage(string messagePath)
    {
        var message = new TextBlock();
        message.Bind(TextBlock.TextProperty, new Binding(messagePath));
        message.Classes.Add("AlertMessage");
        // IsNotNull hides the line only for a null message, so an empty string still leaves a
        // visible blank row.
        message.Bind(Visual.IsVisibleProperty, new Binding(messagePath) { Converter = ObjectConverters.IsNotNull });
        return message;
    }
}
