using System.Globalization;
using Avalonia.Data.Converters;
using UI.ViewModels;

namespace UI.Converters;

/// <summary>
/// A job row is shown (and its spinner runs) unless its state is Hidden.
/// </summary>
public class JobStateToIsVisibleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is JobState state && state != JobState.Hidden;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
