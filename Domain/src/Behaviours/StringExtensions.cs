/*
 * Parses a string as a double under the invariant culture, returning an Option instead of
 * throwing.
 */
using System.Globalization;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace Domain.Behaviours;

public static class StringExtensions
{
    public static Option<double> TryParseInvariantDouble(this string value)
    {
        // NumberStyles.Float accepts surrounding whitespace, a sign, '.' as the decimal point and
        // an exponent, but not thousands separators.
        if (!double.TryParse(
            value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double parsedValue
        ))
        {
            return Option.None<double>();
        }
        return Option.Some(parsedValue);
    }
}
