using Domain.Models;

namespace BusinessLogic.Migrations.ThumbnailFileExtension;

/// <summary>Helpers for locating a thumbnail file in the per-item thumbnails folder.</summary>
public static class ThumbnailFileExtensionMigrationHelper
{
    /// <summary>First character of the item identifier guid, used by the thumbnails folder structure.</summary>
    public static string GetFirstSubFolder(this ItemIdentifier itemIdentifier)
    {
        // For example, a guid string "ab12..." gives "a" here and "b" as the second subfolder.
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
        // Layout is root/first char/second char/guid. For example, "ab12..." gives
        // Thumbnails/a/b/ab12....
        return Path.Join(
            thumbnailsFolderPath,
            itemIdentifier.GetFirstSubFolder(),
            itemIdentifier.GetSecondSubFolder(),
            itemIdentifier.GetFileName());
    }

    /// <summary>Path of an item's thumbnail file at the given index, including its .jpg extension.</summary>
    public static Thumbnail GetThumbnailFilePath(
        this ItemIdentifier itemIdentifier,
        string thumbnailsFolderPath,
        int index)
    {
        // The name is built as guid_index.jpg. For example, index 2 gives "ab12..._2.jpg" inside
        // the item folder.
        const string fileExtension = ".jpg";
        return new Thumbnail(Path.Join(
            itemIdentifier.GetThumbnailFolderPath(thumbnailsFolderPath),
            $"{itemIdentifier.GetFileName()}_{index}{fileExtension}"));
    }
}
