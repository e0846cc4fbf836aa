using Avalonia.Controls;
using UI.Helpers;
using UI.ViewModels;

namespace UI.Views;

/// <summary>
/// The main window. Once it is shown it runs the view model's start (licence check, then the
/// licensed initialisation); closing it first asks the view model to shut down, which may refuse.
/// </summary>
public partial class MainWindowView : Window
{
    private bool _closeConfirmed;

    public MainWindowView()
    {
        InitializeComponent();
        // The ribbon floats over the toolbar row; the content moves down while they overlap.
        LayoutUpdated += (_, _) => ToolbarRibbonLayout.Update(ApplicationContent, Toolbar, Ribbon);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainWindowViewModel { Icon: { } icon })
            Icon = new WindowIcon(icon);
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is MainWindowViewModel viewModel)
            await viewModel.InitializeAsync();
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed || DataContext is not MainWindowViewModel viewModel)
            return;

        // The close waits for the view model, which may keep the window open (active jobs).
        e.Cancel = true;
        if (await viewModel.DeinitializeAsync(this))
        {
            _closeConfirmed = true;
            Close();
        }
    }
}
