// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
namespace FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

/// <summary>One clip found by a directory parse: a single file, a spanned clip or a numbered frame sequence.</summary>
public class HermesParsedClip
{
    public string? ClipName { get; set; }
    public ClipFormat Format { get; set; }
    /// <summary>The clip's files; the first one is the first segment or frame.</summary>
    public List<ClipAsset>? ClipAssets { get; set; }
}

/// <summary>One file of a clip.</summary>
public class ClipAsset
{
    public string? Path { get; set; }
    public AssetType Type { get; set; }
}

/// <summary>Clip formats a parse leaves out.</summary>
[Flags]
public enum ExcludeClipFormats
{
    None = 0,
    SpineProjectFiles = 1,
}
