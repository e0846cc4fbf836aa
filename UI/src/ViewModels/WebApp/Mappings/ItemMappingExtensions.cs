using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.ViewModels.WebApp.Dtos;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.WebApp.Mappings;

/// <summary>
/// Maps an item view model to the item contract the web view reads.
/// </summary>
public static class ItemMappingExtensions
{
    /// <summary>
    /// The image is the poster thumbnail in base64 (empty while none exists). The state is error
    /// once any job failed, ready once every required job ran, and indexing before that.
    /// </summary>
    public static ItemDto ToItemDto(this ItemViewModel itemViewModel, SectionId sectionId, List<string> groupIds, AdditionalDataDto additionalData)
    {
        var itemModel = itemViewModel.ItemModel;
        var image = itemViewModel.TryGetPosterThumbnailFilePath() is Some<string>(var posterPath) && File.Exists(posterPath)
            ? Convert.ToBase64String(File.ReadAllBytes(posterPath))
            : string.Empty;
        var type = itemModel.Type switch
        {
            ItemType.AUDIO => ItemDtoType.Audio,
            ItemType.IMAGE => ItemDtoType.Image,
            _ => ItemDtoType.Video
        };
        var state = itemModel.FailedJobs != ProcessedItemJobs.None ? ItemDtoState.Error
            : itemModel.ProcessedJobs.HasFlag(ProcessedItemJobsDefinitions.RequiredProcessedJobs) ? ItemDtoState.Ready
            : ItemDtoState.Indexing;

        return new ItemDto(
            itemViewModel.Identifier.ToString(),
            [sectionId.Value],
            groupIds,
            itemViewModel.Name,
            itemViewModel.StorageItem.FileSize,
            (int)(itemViewModel.Duration ?? 0),
            image,
            type,
            state,
            additionalData,
            new DateTimeOffset(itemViewModel.CreationDate).ToUnixTimeMilliseconds());
    }
}
