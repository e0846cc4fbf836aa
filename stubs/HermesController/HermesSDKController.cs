// Stand-in for the maker's Hermes media engine (SDK mode, the native HermesC library), which cannot be had: only the
// members the project calls, handing the work on to ffprobe and ffmpeg.
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.HermesController;

public class HermesSDKController : IHermesSDKController
{
    private readonly ILogger<HermesSDKController> _logger;
    private HermesLogLevel _logLevel;

    public HermesSDKController(ILogger<HermesSDKController> logger)
    {
        _logger = logger;
    }

    public string GetVersion() => MediaTools.GetVersion(_logLevel, _logger, CancellationToken.None).GetAwaiter().GetResult();

    public void SetLogLevel(HermesLogLevel logLevel) => _logLevel = logLevel;

    public List<HermesParsedClip> ParseDirectory(IEnumerable<string> paths, TimeSpan? timeout = null, string? includeAssetTypes = null)
    {
        var included = includeAssetTypes?.Split(',', StringSplitOptions.TrimEntries);
        return Run(timeout, "parsing directory", token => Task.Run(() => MediaTools.Index(paths,
            type => type == AssetType.AV || included == null || included.Contains(type.ToString(), StringComparer.OrdinalIgnoreCase), token), token));
    }

    public Dictionary<string, HermesClipMetadata> ExtractMetadata(IEnumerable<string> paths, TimeSpan? timeout = null,
        IReadOnlyCollection<string>? additionalMetadataKeys = null, HermesLogLevel logLevel = HermesLogLevel.Off) =>
        Run(timeout, "extracting metadata", token => MediaTools.ExtractMetadata(paths, additionalMetadataKeys, Max(logLevel), _logger, token));

    /// <summary>The stills are named <c>&lt;random&gt;_i.format</c>; the caller renames them.</summary>
    public Dictionary<string, List<string>> GenerateThumbnails(IEnumerable<string> paths, string outputDirectory, TimeSpan? timeout = null,
        string format = "jpg", int size = 512, int count = 1, int offset = 0, bool useSeek = true, HermesLogLevel logLevel = HermesLogLevel.Off) =>
        Run(timeout, "generating thumbnails", token => MediaTools.ExtractStills(paths, outputDirectory, _ => Guid.NewGuid().ToString("N"), format,
            count, offset, size, useSeek, Max(logLevel), _logger, token));

    private HermesLogLevel Max(HermesLogLevel logLevel) => logLevel > _logLevel ? logLevel : _logLevel;

    private static T Run<T>(TimeSpan? timeout, string operation, Func<CancellationToken, Task<T>> work) =>
        MediaTools.WithTimeout(timeout ?? Timeout.InfiniteTimeSpan, CancellationToken.None, operation, work).GetAwaiter().GetResult();
}
