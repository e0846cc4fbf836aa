using System.Globalization;
using Avalonia.Data.Converters;

namespace UI.Converters;

/// <summary>
/// Shows a dash in place of a missing or empty value.
/// </summary>
public class EmptyStringToDashConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value?.ToString()) ? "-" : value.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
