using Domain.Models;

namespace BusinessLogic.Migrations.MultipleThumbnails;

/// <summary>Helpers for locating thumbnail files in the per-item thumbnails folder.</summary>
public static class MultipleThumbnailsMigrationHelper
{
    /// <summary>First character of the item identifier guid, used by the thumbnails folder structure.</summary>
    public static string GetFirstSubFolder(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString()[..1];
    }

    /// <summary>Second character of the item identifier guid, used by the thumbnails folder structure.</summary>
    public static string GetSecondSubFolder(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString()[1..2];
    }

    /// <summary>Name of an item's thumbnail file without its index and extension.</summary>
    public static string GetFileName(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString();
    }

    /// <summary>Path of an item's thumbnail folder, including its guid subfolders.</summary>
    public static string GetThumbnailFolderPath(
        this ItemIdentifier itemIdentifier,
        string thumbnailsFolderPath)
    {
        return Path.Join(
            thumbnailsFolderPath,
            itemIdentifier.GetFirstSubFolder(),
            itemIdentifier.GetSecondSubFolder(),
            itemIdentifier.GetFileName());
    }

    /// <summary>Path of an item's poster thumbnail file.</summary>
    public static Thumbnail GetPosterThumbnailFilePath(
        this ItemIdentifier itemIdentifier,
        string thumbnailsFolderPath)
    {
        // The poster file name is always guid_p_0.jpg in the item folder. For example, "ab12..."
        // gives a/b/ab12.../ab12..._p_0.jpg.
        return new Thumbnail(Path.Join(
            itemIdentifier.GetThumbnailFolderPath(thumbnailsFolderPath),
            $"{itemIdentifier.GetFileName()}_p_0.jpg"));
    }
}
