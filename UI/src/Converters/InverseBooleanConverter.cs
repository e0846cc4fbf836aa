/*
 * Negates a bound bool in both directions, so a control can show, and write back, the opposite of
 * a boolean view-model property; a value that is not a bool, null included, gives UnsetValue.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace UI.Converters
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            else
            {
                // UnsetValue makes the binding behave as if no value was produced instead of
                // receiving null.
                return AvaloniaProperty.UnsetValue;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            else
            {
                return AvaloniaProperty.UnsetValue;
            }
        }
    }
}
