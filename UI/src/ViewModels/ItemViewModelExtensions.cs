/*
 * Builds the path a user can open for an item at one storage location, and turns a count of
 * seconds into short duration text.
 */
using System;
using System.Linq;
using Domain.Behaviours;
using Domain.Models;

namespace UI.ViewModels;

public static class ItemViewModelExtensions
{
    public static PlatformPath CreateBrowsablePlatformPath(this ItemModel itemModel, StorageRoot storageRoot, StorageItemModel storageItemModel)
    {
        var folderPath = storageItemModel.CreatePlatformPath(storageRoot);
        // An item with exactly one asset points at that asset's file, while one with none or
        // several keeps the folder path.
        if (itemModel.Assets.Count != 1)
        {
            return folderPath;
        }

        return itemModel.Assets.TryFindFirst()
            .Map(assetModel => folderPath.Append(assetModel.FileName))
            .Reduce(folderPath);
    }

    public static string ToDisplayDuration(this double seconds)
    {
        // Rounds to whole seconds and drops zero parts, so 90061.4 gives "1d 1h 1m 1s" and 0 gives
        // an empty string.
        var duration = TimeSpan.FromSeconds(Math.Round(seconds));
        return string.Join(
            ' ',
            new[]
                {
                    (Value: duration.Days, Suffix: "d"),
                    (Value: duration.Hours, Suffix: "h"),
                    (Value: duration.Minutes, Suffix: "m"),
                    (Value: duration.Seconds, Suffix: "s")
                }
                .Where(part => part.Value > 0)
                .Select(part => $"{part.Value}{part.Suffix}"));
    }
}
