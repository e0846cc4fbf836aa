using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon.Converters;

/// <summary>
/// Gives the name of a ribbon state, e.g. "TRIAL"; HIDDEN gives an empty string.
/// </summary>
public class RibbonStateToStringConverter : IValueConverter {
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is RibbonState state ? (state == RibbonState.HIDDEN ? string.Empty : state.ToString()) : BindingOperations.DoNothing;

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
