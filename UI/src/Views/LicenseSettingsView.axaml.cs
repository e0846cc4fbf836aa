/*
 * Avalonia user control whose constructor does nothing beyond loading its matching XAML markup
 * into the instance.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace UI.Views;

public partial class LicenseSettingsView : UserControl
{
    public LicenseSettingsView()
    {
        InitializeComponent();
    }
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
