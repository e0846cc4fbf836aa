/*
 * Gives a .jpg extension to each extensionless file under the thumbnails folder whose name has the
 * form guid_index, moving it into that item's guid-based folder. Target paths come from the
 * ItemIdentifier extension methods in the helper, and all work runs synchronously before a
 * completed task is returned.
 */
using Domain.Constants;
using Domain.Models;
using BusinessLogic.Interfaces;
using Microsoft.Extensions.Logging;

namespace BusinessLogic.Migrations.ThumbnailFileExtension;

/// <summary>Adds the .jpg file extension to thumbnails whose files were saved without one.</summary>
public sealed class ThumbnailFileExtensionMigration(
    ILogger<ThumbnailFileExtensionMigration> logger)
    : IAppMigration
{
    /// <inheritdoc />
    public Version Version => new(26, 1, 3);

    /// <summary>The directory that holds the thumbnails.</summary>
    public static string ThumbnailsFolderPath => Path.Combine(AppInfo.AppDataFolder, "Thumbnails");

    /// <inheritdoc />
    public Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(ThumbnailsFolderPath)) return Task.CompletedTask;

        foreach (var thumbnailFilePath in Directory.EnumerateFiles(
                     ThumbnailsFolderPath,
                     "*",
                     SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Files that already have any extension are left alone, so renamed files are not
            // touched again.
            if (Path.HasExtension(thumbnailFilePath)) continue;

            var fileName = Path.GetFileName(thumbnailFilePath);
            var separatorIndex = fileName.LastIndexOf('_');
            if (separatorIndex <= 0) continue;
            if (!Guid.TryParse(fileName[..separatorIndex], out var itemGuid)) continue;
            // For "3f2504e0-4f89-11d3-9a0c-0305e82c3301_2" the index is 2 and the target becomes
            // Thumbnails/3/f/<guid>/<guid>_2.jpg.
            if (!int.TryParse(fileName[(separatorIndex + 1)..], out var thumbnailIndex)) continue;

            var itemIdentifier = new ItemIdentifier(itemGuid);
            var thumbnailFolderPath = itemIdentifier.GetThumbnailFolderPath(ThumbnailsFolderPath);
            var newThumbnailFilePath = itemIdentifier.GetThumbnailFilePath(ThumbnailsFolderPath, thumbnailIndex);
            // An existing target is never overwritten; the extensionless file then stays where it
            // is.
            if (File.Exists(newThumbnailFilePath)) continue;

            try
            {
                // Creates the target folder first, since the move does not create it; this does
                // nothing if the folder already exists.
                Directory.CreateDirectory(thumbnailFolderPath);
                File.Move(thumbnailFilePath, newThumbnailFilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(
                    ex,
                    "Failed to rename thumbnail {ThumbnailFilePath} to {NewThumbnailFilePath}",
                    thumbnailFilePath,
                    newThumbnailFilePath);
            }
        }

        return Task.CompletedTask;
    }
}
