/*
 * Loads the toolbar layout from XAML, opens a clicked button's context menu through
 * OnSortButtonClick, and marks each clicked item in the sort button's menu as checked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using UI.ViewModels;

namespace UI.Views;

public partial class ToolbarView : UserControl
{
    public ToolbarView()
    {
        InitializeComponent();

        // handledEventsToo lets menu item clicks reach OnSortOptionClick even after another
        // handler has handled them.
        this.FindControl<Button>("SortButton")!.ContextMenu!.AddHandler(MenuItem.ClickEvent, OnSortOptionClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnSortButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
            return;

        btn.ContextMenu?.Open(btn);
    }
    private void OnSortOptionClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem menuItem) return;
        // SetCurrentValue leaves any binding on IsChecked in place, and nothing here unchecks the
        // other items.
        menuItem.SetCurrentValue(MenuItem.IsCheckedProperty, true);
    }
}
