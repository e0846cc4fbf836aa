// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;

namespace FenleNex.Win.SharedDependencies.HermesController;

/// <summary>
/// The in-process Hermes engine. Calls are synchronous and take no cancellation token; a timeout of null means none.
/// </summary>
public interface IHermesSDKController
{
    string GetVersion();

    /// <summary>Log level of this instance; calls log at the higher of it and their own level.</summary>
    void SetLogLevel(HermesLogLevel logLevel);

    /// <summary>
    /// Walks each path recursively and returns its clips. Video clips are always parsed; <paramref name="includeAssetTypes"/>
    /// ("image,audio") names the other asset types parsed as well (null: all).
    /// </summary>
    List<HermesParsedClip> ParseDirectory(IEnumerable<string> paths, TimeSpan? timeout = null, string? includeAssetTypes = null);

    /// <summary>
    /// Metadata keyed by the exact input path; a file that cannot be read has no entry. <paramref name="additionalMetadataKeys"/>
    /// limits the additional metadata returned (null: all).
    /// </summary>
    Dictionary<string, HermesClipMetadata> ExtractMetadata(IEnumerable<string> paths, TimeSpan? timeout = null,
        IReadOnlyCollection<string>? additionalMetadataKeys = null, HermesLogLevel logLevel = HermesLogLevel.Off);

    /// <summary>
    /// Writes <paramref name="count"/> stills per path in <paramref name="format"/> into <paramref name="outputDirectory"/>
    /// under generated names, the first at <paramref name="offset"/> seconds and the rest spread evenly to the end, the longer
    /// edge <paramref name="size"/> pixels; returns the written files keyed by the exact input path.
    /// </summary>
    Dictionary<string, List<string>> GenerateThumbnails(IEnumerable<string> paths, string outputDirectory, TimeSpan? timeout = null,
        string format = "jpg", int size = 512, int count = 1, int offset = 0, bool useSeek = true, HermesLogLevel logLevel = HermesLogLevel.Off);
}
