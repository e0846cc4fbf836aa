using Avalonia.Controls;

namespace UI.Views;

/// <summary>
/// The sidebar: media filters, storages, collections and utilities, each bound to its own view
/// model of <see cref="ViewModels.SidebarViewModel"/>.
/// </summary>
public partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();
    }
}
