using System.Globalization;
using Avalonia.Data.Converters;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon.Converters;

/// <summary>
/// True when the bound enum value has the name given as ConverterParameter, e.g. State == "BETA".
/// </summary>
public class EnumEqualsConverter : IValueConverter {
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is Enum && parameter != null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
