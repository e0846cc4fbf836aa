/*
 * Builds the trial-alert panel in code: a titled message above a column of two buttons, all inside
 * a styled border. The text, the primary command and its label come from bindings resolved against
 * the inherited DataContext. The quit button binds to the nested Flow.QuitCommand path. The added
 * class names are the hooks that styles use to match these parts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Localized = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
    /// <summary>
    /// Returns a new control tree on every call, so no instances are shared between callers.
    /// </summary>
    private static Control BuildTrialAlert()
    {
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("TrialAlertTitle"));
        title.Classes.Add("AlertTitle");

        var message = new TextBlock();
        message.Bind(TextBlock.TextProperty, new Binding("TrialAlertMessage"));
        message.Classes.Add("AlertMessage");

        var content = new DockPanel();
        content.Classes.Add("AlertContent");
        content.Children.Add(new StackPanel
        {
            Spacing = 12,
            Children = { title, message },
        });

        var primary = new Button();
        primary.Bind(Button.CommandProperty, new Binding("TrialAlertCommand"));
        // The IsNotNull converter hides the primary button while TrialAlertCommand is null, which
        // leaves only the quit action visible.
        primary.Bind(Visual.IsVisibleProperty, new Binding("TrialAlertCommand")
        {
            Converter = ObjectConverters.IsNotNull,
        });
        primary.Classes.Add("AlertButton");
        primary.Classes.Add("AlertPrimary");
        primary.Bind(ContentControl.ContentProperty, new Binding("TrialAlertCommandText"));

        var quit = new Button();
        quit.Bind(Button.CommandProperty, new Binding("Flow.QuitCommand"));
        quit.Classes.Add("AlertButton");
        quit.Classes.Add("AlertTertiary");
        // Unlike the primary button, this label is a fixed localized string rather than a binding.
        quit.Content = Localized.TrialAlertQuit;

        var actions = new StackPanel
        {
            Spacing = 6,
            Children = { primary, quit },
        };

        // The fixed width of 228 bounds the inner stack, so the wrapping title breaks onto new
        // lines instead of widening the alert.
        var container = new Border
        {
            Child = new StackPanel
            {
                Width = 228,
                Spacing = 20,
                Children = { content, actions },
            },
        };
        container.Classes.Add("AlertContainer");
        return container;
    }
}
