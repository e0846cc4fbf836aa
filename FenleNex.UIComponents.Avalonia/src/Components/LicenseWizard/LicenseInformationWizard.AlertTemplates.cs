/*
 * Builds the Avalonia templates that draw the trial and error alerts for a
 * LicenseWizardPresentation. Each template ignores its data argument and builds new controls.
 * Their text and commands come from string binding paths, so those paths resolve against whatever
 * DataContext the controls receive. CreateAlertButton makes each styled command button, and
 * CreateAlert stacks a bound title and message above those buttons inside a styled Border.
 */
#pragma warning disable CS0618 // Type or member is obsolete

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
    private static IDataTemplate CreateTrialAlertTemplate()
    {
        return new FuncDataTemplate<LicenseWizardPresentation>((_, _) =>
        {
            Button activateButton = CreateAlertButton("AlertPrimary", "Commands.ActivateCommand", Localized.TrialAlertActivate);

            Button buyLicenseButton = CreateAlertButton("AlertSecondary", "BuyLicenseCommand", Localized.TrialAlertBuyLicense);
            // The button is hidden whenever BuyLicenseCommand is null, so the trial alert then
            // shows only the activate and quit buttons.
            buyLicenseButton.Bind(Visual.IsVisibleProperty, new Binding("BuyLicenseCommand") { Converter = ObjectConverters.IsNotNull });

            Button quitButton = CreateAlertButton("AlertTertiary", "Commands.QuitCommand", Localized.TrialAlertQuit);

            return CreateAlert("TrialTitle", "TrialMessage", activateButton, buyLicenseButton, quitButton);
        });
    }

    private static IDataTemplate CreateErrorAlertTemplate()
    {
        return new FuncDataTemplate<LicenseWizardPresentation>((_, _) =>
        {
            // The error alert offers only quit, reusing the trial quit label, and styles it as the
            // primary button.
            Button quitButton = CreateAlertButton("AlertPrimary", "Commands.QuitCommand", Localized.TrialAlertQuit);

            return CreateAlert("ErrorTitle", "ErrorMessage", quitButton);
        });
    }

    private static Border CreateAlert(string titlePath, string messagePath, params Button[] buttons)
    {
        TextBlock title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("AlertTitle");
        title.Bind(TextBlock.TextProperty, new Binding(titlePath));

        TextBlock message = new TextBlock();
        message.Classes.Add("AlertMessage");
        message.Bind(TextBlock.TextProperty, new Binding(messagePath));

        StackPanel texts = new StackPanel { Spacing = 12.0 };
        texts.Children.Add(title);
        texts.Children.Add(message);

        DockPanel content = new DockPanel();
        content.Classes.Add("AlertContent");
        content.Children.Add(texts);

        StackPanel buttonPanel = new StackPanel { Spacing = 6.0 };
        // Buttons keep the order they were passed in, so the first argument appears at the top of
        // the panel.
        foreach (Button button in buttons)
        {
            buttonPanel.Children.Add(button);
        }

        // The fixed 228 width sets the column for the whole alert and is the width the title wraps
        // at, since only the title sets TextWrapping.
        StackPanel layout = new StackPanel { Width = 228.0, Spacing = 20.0 };
        layout.Children.Add(content);
        layout.Children.Add(buttonPanel);

        Border container = new Border { Child = layout };
        container.Classes.Add("AlertContainer");
        return container;
    }

    private static Button CreateAlertButton(string styleClass, string commandPath, object content)
    {
        Button button = new Button { Content = content };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Classes.Add("AlertButton");
        // Every button gets both classes: AlertButton for the style they share, and the given
        // class to tell the buttons apart.
        button.Classes.Add(styleClass);
        return button;
    }
}
