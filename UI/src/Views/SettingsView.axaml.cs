using Avalonia.Controls;

namespace UI.Views;

/// <summary>
/// The settings window's content: the list of pages on the left and the selected page beside it.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
