/*
 * Moves each item's index-numbered .jpg thumbnail under the thumbnails folder to its poster path,
 * then deletes the embedding thumbnails folder and clears bit value 4 of ProcessedJobs on every
 * Items row. The file pass runs first and the database update last, so a cancellation or failure
 * before the update leaves the flag untouched. Target paths come from the ItemIdentifier extension
 * methods that build the guid-based folder path.
 */
using DataAccess.Interfaces;
using Domain.Constants;
using Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BusinessLogic.Interfaces;

namespace BusinessLogic.Migrations.MultipleThumbnails;

/// <summary>
///     Renames previously saved .jpg thumbnails to the new _p_ poster thumbnail file name, removes the legacy
///     embedding thumbnails folder and clears the related processed job flag of all items.
/// </summary>
public sealed class MultipleThumbnailsMigration(
    ICanopyContextFactory contextFactory,
    ILogger<MultipleThumbnailsMigration> logger)
    : IAppMigration
{
    /// <inheritdoc />
    public Version Version => new(26, 1, 4);

    /// <summary>The directory that holds the legacy embedding thumbnails.</summary>
    public static string EmbeddingThumbnailsFolderPath =>
        Path.Combine(AppInfo.AppDataFolder, "Thumbnails.Embeddings");

    /// <inheritdoc />
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(AppInfo.ThumbnailsFolderPath))
            foreach (var filePath in Directory.EnumerateFiles(
                         AppInfo.ThumbnailsFolderPath,
                         "*.jpg",
                         SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                // For "3f2504e0-4f89-11d3-9a0c-0305e82c3301_0" the last underscore splits off guid
                // and index; an already-renamed "..._p_0" yields "guid_p", fails Guid.TryParse and
                // is skipped, so files moved into the same tree are not processed again.
                var separatorIndex = fileName.LastIndexOf('_');
                if (separatorIndex <= 0) continue;
                if (!Guid.TryParse(fileName[..separatorIndex], out var itemGuid)) continue;
                if (!int.TryParse(fileName[(separatorIndex + 1)..], out _)) continue;

                var newThumbnailFilePath = new ItemIdentifier(itemGuid)
                    .GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath)
                    .Path;
                // When several indexed files share a guid, only the first one enumerated is moved;
                // the others stay because the poster path then exists.
                if (File.Exists(newThumbnailFilePath)) continue;

                try
                {
                    File.Move(filePath, newThumbnailFilePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed move is logged and the pass continues with the next file.
                    logger.LogWarning(
                        ex,
                        "Failed to rename poster thumbnail {ThumbnailFilePath} to {NewThumbnailFilePath}",
                        filePath,
                        newThumbnailFilePath);
                }
            }

        cancellationToken.ThrowIfCancellationRequested();
        if (Directory.Exists(EmbeddingThumbnailsFolderPath)) Directory.Delete(EmbeddingThumbnailsFolderPath, true);

        using var context = contextFactory.Create(AppInfo.GetDataAccessSettings());
        await context.Database.ExecuteSqlRawAsync(
            """
            UPDATE Items
            SET ProcessedJobs = ProcessedJobs & ~4
            """,
            cancellationToken).ConfigureAwait(false);
    }
}
