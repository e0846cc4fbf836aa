/*
 * Links the license-activation view model to the window hosting this control while it sits in the
 * visual tree. Attaching hands the window to the view model and watches closing; detaching undoes
 * both. Closing is refused while work is running and activation has not succeeded.
 */
using Avalonia.Controls;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense;

public partial class ActivateLicenseView : UserControl
{
    private Window? _window;
    private ActivateLicenseViewModel? _viewModel;

    public ActivateLicenseView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        base.OnAttachedToVisualTree(args);

        // Only a Window host qualifies; any other top level skips the hookup.
        _window = TopLevel.GetTopLevel(this) as Window;
        _viewModel = DataContext as ActivateLicenseViewModel;

        if (_window != null && _viewModel != null)
        {
            _viewModel.AttachWindow(_window);
            _window.Closing += this.OnWindowClosing;
        }
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        if (_window != null)
        {
            // Unsubscribing keeps a detached control from vetoing its former window's close.
            _window.Closing -= this.OnWindowClosing;
        }

        _viewModel?.DetachWindow();
        _window = null;
        _viewModel = null;

        base.OnDetachedFromVisualTree(args);
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs args)
    {
        var viewModel = _viewModel;

        // Busy and not activated cancels the close; busy but activated, or idle, lets it close.
        if (viewModel is { IsBusy: true, Activated: false })
        {
            args.Cancel = true;
        }
    }
}
