/*
 * Wraps directory parsing, metadata extraction and thumbnail generation for platform paths, each
 * of which can be cancelled.
 */
using Domain.Models;

namespace BusinessLogic.Interfaces;

public interface IHermesService
{
    List<ItemModel> ParseDirectory(StorageId storageId, PlatformPath platformPath, CancellationToken cancellationToken = default);
    IEnumerable<MetadataFieldValueModel> ExtractMetadata(PlatformPath path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes thumbnails under outputDirectory using thumbnailName, with the count, offset and size
    /// passed as integers; the result maps string keys to lists of strings.
    /// </summary>
    Dictionary<string, List<string>> GenerateThumbnails(
        PlatformPath path,
        string outputDirectory,
        string thumbnailName,
        int thumbnailCount,
        int thumbnailOffset,
        int thumbnailSize,
        CancellationToken cancellationToken = default
    );
}
