using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Domain.Types;

namespace UI.Converters;

/// <summary>
/// Gives tags the user created and tags that were generated different backgrounds.
/// </summary>
public class ItemTagTypeToBackgroundConverter : IValueConverter
{
    private static readonly IBrush UserCreatedBrush = new SolidColorBrush(Color.Parse("#1AE8E8ED"));
    private static readonly IBrush GeneratedBrush = new SolidColorBrush(Color.Parse("#332F6FEB"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TagType.AIGENERATED ? GeneratedBrush : UserCreatedBrush;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
