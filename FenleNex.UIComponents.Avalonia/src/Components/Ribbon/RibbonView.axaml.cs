/*
 * A button-based ribbon view that loads its markup, then registers three converters in its own
 * resources under string keys so its bindings can resolve them.
 */
using Avalonia.Controls;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon.Converters;
using System;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon;

public partial class RibbonView : Button
{
    public RibbonView ()
    {
        this.InitializeComponent ();

        // The converters are added after InitializeComponent, and each instance gets its own state
        // converters.
        this.Resources.Add ("RibbonStateToStringConverter", new RibbonStateToStringConverter ());
        this.Resources.Add ("RibbonStateToBackgroundConverter", new RibbonStateToBackgroundConverter ());
        this.Resources.Add ("BoolToOpacityConverter", BoolToOpacityConverter.Instance);
    }
    public class BoolToOpacityConverter : global::Avalonia.Data.Converters.IValueConverter
    {
        public static readonly BoolToOpacityConverter Instance = new BoolToOpacityConverter ();

        public object Convert (object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture)
        {
            // Only a boxed true gives 1.0; false, null or any non-bool value gives 0.0, hiding the
            // target.
            return (value is bool b && b) ? 1d : 0d;
        }

        public object ConvertBack (object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture)
        {
            // Conversion runs one way only.
            throw new NotSupportedException ();
        }
    }

}
