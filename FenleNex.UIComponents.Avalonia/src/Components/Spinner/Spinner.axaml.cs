/*
 * Provides a spinner user control whose size, brush and visibility flag are styled properties, so
 * styles and bindings can set them. The constructor loads the paired XAML, and the code-behind
 * adds no drawing or change handling of its own.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Spinner
{
    public partial class Spinner : UserControl
    {
        /// <summary>
        /// Defaults apply until set: size 24, dark gray brush and visible.
        /// </summary>
        public static readonly StyledProperty<double> SpinnerSizeProperty =
            AvaloniaProperty.Register<Spinner, double>(
                nameof(SpinnerSize), defaultValue: 24);

        public static readonly StyledProperty<IBrush> SpinnerColorProperty =
            AvaloniaProperty.Register<Spinner, IBrush>(
                nameof(SpinnerColor), defaultValue: Brushes.DarkGray);

        public static readonly StyledProperty<bool> SpinnerIsVisibleProperty =
            AvaloniaProperty.Register<Spinner, bool>(
                nameof(SpinnerIsVisible), defaultValue: true);

        public double SpinnerSize
        {
            get => GetValue(SpinnerSizeProperty);
            set => SetValue(SpinnerSizeProperty, value);
        }

        public IBrush SpinnerColor
        {
            get => GetValue(SpinnerColorProperty);
            set => SetValue(SpinnerColorProperty, value);
        }

        public bool SpinnerIsVisible
        {
            get => GetValue(SpinnerIsVisibleProperty);
            set => SetValue(SpinnerIsVisibleProperty, value);
        }

        public Spinner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// AvaloniaXamlLoader builds this control's content from its paired XAML, which must exist
        /// and name this class.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
