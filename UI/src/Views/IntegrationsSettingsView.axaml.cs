/*
 * Avalonia user control with no logic of its own; its constructor only loads the paired XAML
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using UI.ViewModels;

namespace UI.Views;

public partial class IntegrationsSettingsView : UserControl
{
    public IntegrationsSettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
