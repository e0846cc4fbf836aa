// Namespaces of the maker's update library that the project imports but uses nothing from.
namespace FenleNex.UpdateController { internal static class NamespacePlaceholder { } }
namespace FenleNex.UpdateController.Avalonia.RepositoryToRelease { internal static class NamespacePlaceholder { } }
namespace FenleNex.Update { internal static class NamespacePlaceholder { } }
