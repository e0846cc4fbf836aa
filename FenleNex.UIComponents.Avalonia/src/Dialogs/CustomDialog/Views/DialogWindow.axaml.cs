/*
 * A window that hosts a supplied content object in its CustomComponent control and closes on
 * Escape. It also keeps its on-screen center fixed when its size changes. On opening it records
 * the center in pixels, and later Width or Height changes move Position back around that center. A
 * flag keeps this handling from running again while it is already moving the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.Views;

public partial class DialogWindow : Window
{
    private ContentControl _contentControl;
    private bool _isAdjustingPosition = false;
    private double _centerX;
    private double _centerY;
    private bool _centerCalculated = false;
    public DialogWindow()
    {
        InitializeComponent();
        MacOsChildWindowAttachment.Track(this);

        _contentControl = this.FindControl<ContentControl>("CustomComponent");
        PropertyChanged += OnWindowPropertyChanged;
        Opened += OnWindowOpened;
    }

    /// <summary>
    /// The content is set after the chained constructor has loaded the XAML and found the content
    /// control.
    /// </summary>
    public DialogWindow(object windowContent) : this()
    {
        _contentControl.Content = windowContent;
        (_contentControl.Content as UserControl)?.Focus();
    }

    public void CloseDialog(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Any key release puts focus back on the hosted UserControl.
    /// </summary>
    private void WindowKeyUpEvent(object? sender, KeyEventArgs e)
    {
        (_contentControl.Content as UserControl)?.Focus();
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        CalculateCenter();
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ContentControl.WidthProperty || e.Property == ContentControl.HeightProperty)
        {
            if (!_isAdjustingPosition && _centerCalculated)
            {
                _isAdjustingPosition = true;

                MaintainCenterPosition();

                _isAdjustingPosition = false;
            }
        }
    }

    private void CalculateCenter()
    {
        // NaN (unset) or zero sizes fail this check, so no center is recorded and resizes are
        // never corrected.
        if (Width > 0 && Height > 0)
        {
            // Position is in device pixels and Width in scaled units, hence the RenderScaling
            // factor. Position.X 100, Width 400 and scaling 1.5 give a centerX of 400.
            _centerX = Position.X + (Width * RenderScaling / 2);
            _centerY = Position.Y + (Height * RenderScaling / 2);
            _centerCalculated = true;
        }
    }

    private void MaintainCenterPosition()
    {
        if (_centerCalculated && Width > 0 && Height > 0)
        {
            // With centerX 400, a new Width of 200 and scaling 1.5, X becomes 250; the int cast
            // drops fractions.
            var newX = _centerX - (Width * RenderScaling / 2);
            var newY = _centerY - (Height * RenderScaling / 2);
        
            Position = new PixelPoint((int)newX, (int)newY);
        }
    }
}
