/*
 * Builds a user control whose content comes from loading its matching XAML markup when
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Data;
using Avalonia.Platform;
namespace UI.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Loading here ensures the markup's controls exist before the view is used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
