/*
 * Turns a brush or colour into a CSS rule that fills SVG path elements. Any other value falls back
 * to white.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace UI.Converters;

public class SolidColorBrushToSvgCssConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var color = value switch
        {
            ISolidColorBrush brush => brush.Color,
            Color customColor => customColor,
            _ => Colors.White
        };

        // Only the RGB channels are written as two-digit hex and alpha is dropped, so opaque red
        // gives "path { fill: #FF0000; }".
        return $"path {{ fill: #{color.R:X2}{color.G:X2}{color.B:X2}; }}";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
