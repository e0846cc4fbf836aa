/*
 * Persistence entity for an item. It stores its type and job results as plain ints, has an
 * optional thumbnail index and scrub count, and navigates to storage entries, two separate
 * metadata value sets, assets, tags and collections.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class Item
{
    public ItemId Id { get; set; }
    public ItemIdentifier Identifier { get; set; }
    public required string Name { get; set; }
    public required int Type { get; set; }
    public int? PosterThumbnailIndex { get; set; }
    public int? ScrubCount { get; set; }
    public int ProcessedJobs { get; set; }
    public int FailedJobs { get; set; }
    public bool IsHidden { get; set; }
    /// <summary>
    /// Required. ItemMappingExtensions.ToEntity fills it from the model's assets through
    /// GetAssetIdentityCollectionHash.
    /// </summary>
    public required string AssetIdentityCollectionHash { get; set; }
    /// <summary>
    /// Self-referencing navigations: OriginalItem points to another Item and DerivedItems holds a
    /// set of Items. Both may be null.
    /// </summary>
    public Item? OriginalItem {  get; set; }
    public ICollection<Item>? DerivedItems { get; set; }
    public ICollection<StorageItem> StorageItems { get; set; }
    public ICollection<MetadataFieldValue> CustomMetadataFieldValues { get; set; }
    public ICollection<MetadataFieldValue> DefaultMetadataFieldValues { get; set; }
    public ICollection<Asset> Assets { get; set; }
    public ICollection<ItemTag> ItemTags { get; set; }
    public ICollection<CollectionItem> CollectionItems { get; set; }
}
