/*
 * Builds thumbnail locations from an item identifier and probes the disk for them. The identifier
 * text gives a two-level folder fan-out, then a per-item folder, then numbered or poster JPEG
 * names. The Try and list methods check the disk and hand back plain paths or file URIs.
 */
using Domain.Constants;
using Domain.Models;

using FenleNex.Win.SharedDependencies.Utilities.Option;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Domain.Behaviours;
public static class ItemIdentifierExtensions
{
    /// <summary>
    /// Both sub-folder methods need the identifier text to be at least two characters long, or
    /// Substring throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetFirstSubFolder(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString().Substring(startIndex: 0, length: 1);
    }

    public static string GetSecondSubFolder(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString().Substring(startIndex: 1, length: 1);
    }

    public static string GetFileName(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.Value.ToString();
    }

    public static string GetPosterThumbnailFileName(this ItemIdentifier itemIdentifier)
    {
        return itemIdentifier.GetFileName() + "_p";
    }

    /// <summary>
    /// For an identifier text "ab12" this gives root/a/b/ab12.
    /// </summary>
    public static string GetThumbnailFolderPath(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath)
    {
        return Path.Join(thumbnailsFolderPath, itemIdentifier.GetFirstSubFolder(), itemIdentifier.GetSecondSubFolder(), itemIdentifier.GetFileName());
    }

    /// <summary>
    /// Index 3 for "ab12" gives root/a/b/ab12/ab12_3.jpg. No disk check is made here.
    /// </summary>
    public static Thumbnail GetThumbnailFilePath(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath, int index)
    {
        return new Thumbnail(Path.Join(itemIdentifier.GetThumbnailFolderPath(thumbnailsFolderPath), $"{itemIdentifier.GetFileName()}_{index}{FileExtensions.JPG_EXT}"));
    }

    public static Thumbnail GetPosterThumbnailFilePath(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath)
    {
        // The poster name carries both suffixes, for example ab12_p_0.jpg.
        return new Thumbnail(Path.Join(itemIdentifier.GetThumbnailFolderPath(thumbnailsFolderPath), itemIdentifier.GetPosterThumbnailFileName() + "_0" + FileExtensions.JPG_EXT));
    }

    /// <summary>
    /// A missing item folder returns an empty list without probing each file. Missing numbered
    /// files are skipped silently, so the list can have gaps. For count 5 from index 2, indexes 2
    /// to 6 are probed. A negative count makes Enumerable.Range throw.
    /// </summary>
    public static List<Thumbnail> GetThumbnails(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath, int count, int startIndex = 0)
    {
        var thumbnailFolderPath = itemIdentifier.GetThumbnailFolderPath(thumbnailsFolderPath);
        if (!Directory.Exists(thumbnailFolderPath))
        {
            return [];
        }

        return Enumerable.Range(startIndex, count)
                         .Select(index => itemIdentifier.GetThumbnailFilePath(thumbnailsFolderPath, index))
                         .Where(thumbnail => File.Exists(thumbnail))
                         .ToList();
    }

    public static Option<string> TryGetPosterThumbnailFilePath(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath)
    {
        Thumbnail thumbnail = itemIdentifier.GetPosterThumbnailFilePath(thumbnailsFolderPath);
        if (!File.Exists(thumbnail.Path))
        {
            return Option.None<string>();
        }

        return Option.Some(thumbnail.Path);
    }

    public static Option<string> TryGetPosterThumbnailUri(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath)
    {
        // Uri needs an absolute path here, so thumbnailsFolderPath should be absolute or the
        // constructor throws.
        return itemIdentifier.TryGetPosterThumbnailFilePath(thumbnailsFolderPath).Map(fileName => new Uri(fileName).AbsoluteUri);
    }

    public static List<string> GetThumbnailUris(this ItemIdentifier itemIdentifier, string thumbnailsFolderPath, int count, int startIndex = 0)
    {
        return itemIdentifier.GetThumbnails(thumbnailsFolderPath, count, startIndex).Select(thumbnail => new Uri(thumbnail.Path).AbsoluteUri).ToList();
    }
}
