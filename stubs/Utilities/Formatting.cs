// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): version formatting.
namespace FenleNex.Win.SharedDependencies.Utilities.Formatting;

public static class VersionFormattingExtensions
{
    /// <summary>"Major.Minor.Build" with one trailing ".0" trimmed (2.1.0 gives "2.1"), then ".Revision" when asked for.</summary>
    public static string ToFriendlyString(this Version version, bool includeRevision)
    {
        var result = $"{version.Major}.{version.Minor}.{version.Build}";
        if (result.EndsWith(".0")) result = result[..^2];
        return includeRevision ? $"{result}.{version.Revision}" : result;
    }
}
