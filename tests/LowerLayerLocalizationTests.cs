/*
 * Checks through reflection that each public static string property of the Designer class returns
 * a non-empty value from the resource, then pins two texts exactly, one of them a format string
 * filled with an argument.
 */
using Xunit;

namespace Tests;

/// <summary>
/// The UI's strings come from the embedded Localized.resx through the Designer class.
/// </summary>
public sealed class LowerLayerLocalizationTests
{
    [Fact]
    public void EveryDesignerKey_ResolvesFromTheEmbeddedResource()
    {
        // Only string-typed properties are checked, and a key that resolves to null or empty is
        // collected by name, so a failure lists the missing keys.
        var missing = typeof(Localization.Localized).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(property => property.PropertyType == typeof(string) && string.IsNullOrEmpty((string?)property.GetValue(null)))
            .Select(property => property.Name);

        Assert.Empty(missing);
        Assert.Equal("Install Image & Text Search", Localization.Localized.ImageTextEmbeddingsModelDownloadAlertInstallNow);
        Assert.Equal("'x' is already the name of an existing collection. Please enter a unique name.", string.Format(Localization.Localized.CollectionNameAlreadyExistsAlertDescription, "x"));
    }
}
