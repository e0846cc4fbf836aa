// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): namespaces the code imports, and the one member it takes from them (In).
namespace FenleNex.Win.SharedDependencies.Utilities.Guard { internal static class NamespacePlaceholder { } }
namespace FenleNex.Win.SharedDependencies.Utilities.Collection
{
    public static class CollectionExtensions
    {
        public static bool In<T>(this T value, params T[] values) => values.Contains(value);
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.Extensions { internal static class NamespacePlaceholder { } }
namespace FenleNex.Win.SharedDependencies.Utilities.ExtensionMethods.EnumerableThings { internal static class NamespacePlaceholder { } }
namespace FenleNex.Utilities { internal static class NamespacePlaceholder { } }
