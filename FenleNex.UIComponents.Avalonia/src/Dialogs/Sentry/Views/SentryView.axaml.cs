/*
 * A dialog user control whose constructor builds its visual content from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.Sentry.Views;

public partial class SentryView : UserControl
{
    public SentryView()
    {
        // Passing true has the generated initializer load the XAML so its controls exist after
        // construction.
        InitializeComponent(true);
    }
}
