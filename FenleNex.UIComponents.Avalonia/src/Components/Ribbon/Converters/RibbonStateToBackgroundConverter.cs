/*
 * Converts the first bound value, a RibbonState, into a solid background brush; BETA gets its own
 * colour and every other state shares one. Each brush is built on first request, then reused from
 * a static cache shared by all converter instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon.Converters;

public class RibbonStateToBackgroundConverter : IMultiValueConverter {
	private static readonly Dictionary<RibbonState, IBrush> _brushCache = [];

	public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture) {
		// With no values, or a first value that isn't a RibbonState, the binding target is left
		// unchanged.
		if (values.Count < 1 || values[0] is not RibbonState state)
			return BindingOperations.DoNothing;

		if (_brushCache.TryGetValue(state, out var brush))
			return brush;

		IBrush newBrush = state switch {
			RibbonState.BETA => new SolidColorBrush(Color.Parse("#D4008C"), 1),
			_ => new SolidColorBrush(Color.Parse("#0077FF"), 1)
		};

		_brushCache[state] = newBrush;
		return newBrush;
	}
}
