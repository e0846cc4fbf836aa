/*
 * Immutable record of an item with its storage items, custom and default metadata values, assets,
 * tags, job flags and hidden state; New builds one from name, type, storage items and assets
 * alone.
 */
using Domain.Types;

namespace Domain.Models;

public record ItemModel(
    ItemId Id,
    ItemIdentifier Identifier,
    string Name,
    ItemType Type,
    int PosterThumbnailIndex,
    int ScrubCount,
    IReadOnlyCollection<StorageItemModel> StorageItems,
    IReadOnlyCollection<MetadataFieldValueModel> CustomMetadataFieldValues,
    IReadOnlyCollection<MetadataFieldValueModel> DefaultMetadataFieldValues,
    IReadOnlyCollection<AssetModel> Assets,
    IReadOnlyCollection<ItemTagModel> ItemTags,
    ProcessedItemJobs ProcessedJobs = ProcessedItemJobs.None,
    ProcessedItemJobs FailedJobs = ProcessedItemJobs.None,
    bool IsHidden = false)
{
    /// <summary>
    /// Id is ItemId.Default and thumbnail index and scrub count are 0; metadata and tag collections
    /// are empty arrays, and the omitted trailing parameters leave both job flag sets None and
    /// IsHidden false.
    /// </summary>
    public static ItemModel New(
        string name,
        ItemType type,
        IReadOnlyCollection<StorageItemModel> storageItems,
        IReadOnlyCollection<AssetModel> assets
    ) => new(
        ItemId.Default,
        ItemIdentifier.New,
        name,
        type,
        0,
        0,
        storageItems,
        Array.Empty<MetadataFieldValueModel>(),
        Array.Empty<MetadataFieldValueModel>(),
        assets,
        Array.Empty<ItemTagModel>()
    );
}
