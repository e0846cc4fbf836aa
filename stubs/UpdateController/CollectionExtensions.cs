// Stand-in for a member of the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities.Collection)
// that the update dialog calls: value.In(a, b, …). It belongs with the Utilities stand-in.
namespace FenleNex.Win.SharedDependencies.Utilities.Collection;

public static class CollectionExtensions
{
    public static bool In<T>(this T value, params T[] values) => values.Contains(value);
}
