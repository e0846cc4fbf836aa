using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using UI.Behaviors;
using UI.ViewModels;

namespace UI.Views;

/// <summary>
/// Code-behind for the global search box. Wires keyboard and click-away
/// handlers for the search text box.
/// </summary>
public partial class SearchView : UserControl
{
    private readonly TextBox _searchTextBox;
    private TopLevel? _topLevel;

    public SearchView()
    {
        InitializeComponent();

        _searchTextBox = this.FindControl<TextBox>(nameof(SearchTextBox))!;

        // Escape clears the search and its metadata filter pills — an
        // explicit "reset" on top of the existing live filtering. Only when
        // the search box currently has focus so other keys and typing
        // elsewhere behave normally.
        AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _topLevel = TopLevel.GetTopLevel(this);
        // Tunnel routing on the top level sees every press before any child can mark it handled,
        // so click-away detection still works over buttons and lists.
        _topLevel?.AddHandler(PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Unhooks the window handler so a detached view is not kept alive by the top level or
        // reacting to its clicks.
        _topLevel?.RemoveHandler(PointerPressedEvent, OnWindowPointerPressed);
        _topLevel = null;
    }

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_searchTextBox.IsFocused &&
            e.Source is Visual source &&
            !this.IsVisualAncestorOf(source))
        {
            // Passing null clears focus from the search box, so clicking anywhere outside this
            // view drops focus and typing stops going to the box.
            _topLevel?.FocusManager?.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape &&
            _searchTextBox.IsFocused &&
            DataContext is SearchViewModel viewModel)
        {
            viewModel.ClearSearchCommand.Execute(null);
            // Marked handled so Escape goes no further once the search is reset.
            e.Handled = true;
        }
    }

    /// <summary>
    /// The clear button is not focusable, so focus is put back on the text box after clearing.
    /// </summary>
    private void OnClearSearchClick(object? sender, RoutedEventArgs e)
        => _searchTextBox.Focus();
}
