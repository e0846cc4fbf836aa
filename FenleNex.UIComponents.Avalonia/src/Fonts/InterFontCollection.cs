/*
 * Registers the typefaces in an Avalonia asset folder under the "fonts:Inter" key. It also builds
 * font manager options that make that family the default and map the plain name "Inter" to it.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Fonts;

/// <summary>
/// The bundled typeface registered under the "fonts:Inter" key.
/// </summary>
public sealed class InterFontCollection : EmbeddedFontCollection
{
    public static FontFamily FontFamily { get; } = new("avares://Avalonia.Fonts.Inter/Assets#Inter");

    public static FontManagerOptions CreateFontManagerOptions() =>
        new FontManagerOptions
        {
            DefaultFamilyName = "fonts:Inter#Inter",
            FontFamilyMappings = new Dictionary<string, FontFamily>
            {
                ["Inter"] = FontFamily
            }
        };

    /// <summary>
    /// The first URI is the key fonts are looked up by; the second is the asset folder they load
    /// from.
    /// </summary>
    public InterFontCollection() : base(
        new Uri("fonts:Inter"),
        new Uri("avares://Avalonia.Fonts.Inter/Assets"))
    {
    }
}
