// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;

namespace FenleNex.Win.SharedDependencies.HermesController;

/// <summary>
/// The command-line Hermes engine: each call runs under the parsing or processing timeout set by
/// <see cref="HermesController.InitializeHermesController{TSettings}"/>; a timeout throws <see cref="TimeoutException"/>,
/// a cancelled token <see cref="OperationCanceledException"/>.
/// </summary>
public interface IHermesController
{
    /// <summary>Walks each path recursively and returns its clips, in the order found.</summary>
    Task<List<HermesParsedClip>> IndexPaths(IEnumerable<string> paths, ExcludeClipFormats excludeClipFormats = ExcludeClipFormats.None,
        CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);

    /// <summary>Metadata keyed by the exact input path; a file that cannot be read has no entry.</summary>
    Task<Dictionary<string, HermesClipMetadata>> ExtractMetadata(IEnumerable<string> paths, CancellationToken cancellationToken = default,
        HermesLogLevel? logLevel = null);

    /// <summary>
    /// Writes <paramref name="count"/> JPEG stills per path as <c>outputDirectory/outputFilename_i.jpg</c>, the first at
    /// <paramref name="offset"/> seconds and the rest spread evenly to the end, scaled so the longer edge is
    /// <paramref name="size"/> pixels; returns the written files keyed by the exact input path.
    /// </summary>
    Task<Dictionary<string, List<string>>> ExtractStills(IEnumerable<string> paths, string outputDirectory, int count, int offset, int size,
        bool useSeek = true, string? outputFilename = null, CancellationToken cancellationToken = default, HermesLogLevel? logLevel = null);
}
