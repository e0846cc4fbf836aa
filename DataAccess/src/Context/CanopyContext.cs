/*
 * Defines the Entity Framework Core session over a SQLite database that holds items, storages,
 * locations, metadata, assets, tags and collections. The options passed to the constructor pick
 * the database, and OnConfiguring supplies a default SQLite file only when those options set no
 * provider. OnModelCreating builds the mapping. Each strongly typed id or value wrapper is stored
 * as its inner Value through a two-way conversion, and the method also sets keys, indexes,
 * many-to-many join tables and cascade deletes. Every query and save through these sets relies on
 * this mapping.
 */
using DataAccess.Entities;
using Domain.Models;
using Domain.Types;
using Microsoft.EntityFrameworkCore;

namespace DataAccess.Context;

/// <summary>
/// The primary constructor hands the options straight to DbContext, so whatever provider they
/// configure takes precedence over the fallback in OnConfiguring.
/// </summary>
public class CanopyContext(DbContextOptions<CanopyContext> options) : DbContext(options)
{
    public DbSet<Item> Items { get; set; }
    public DbSet<Storage> Storages { get; set; }
    /// <summary>
    /// Rows are keyed on storage, item and path together, so one item may appear at several paths
    /// in the same storage.
    /// </summary>
    public DbSet<StorageItem> StorageItems { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<MetadataField> MetadataFields { get; set; }
    public DbSet<MetadataFieldValue> MetadataFieldValues { get; set; }
    public DbSet<Asset> Assets { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<ItemTag> ItemTags { get; set; }
    public DbSet<Collection> Collections { get; set; }
    public DbSet<CollectionItem> CollectionItems { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // IsConfigured is true when the constructor options already chose a provider, for example
        // through dependency injection. Only a context built without one reaches the fallback.
        if (!optionsBuilder.IsConfigured)
        {
            // The relative path is resolved against the process working directory, three levels
            // up. A working directory of /a/b/c/d gives /a/Canopy.db.
            var dbPath = Path.Combine("..", "..", "..", "Canopy.db");

            optionsBuilder.UseSqlite($"Data Source={dbPath}");
        }
    }
    
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The StorageId wrapper is saved as its Value and rebuilt on read. UseAutoincrement makes
        // SQLite generate the key on insert and not reuse numbers freed by deletes.
        modelBuilder.Entity<Storage>()
            .Property(storage => storage.Id)
            .HasConversion(storageId => storageId.Value, value => new StorageId(value))
            .UseAutoincrement();

        modelBuilder.Entity<Storage>()
            .Property(storage => storage.Identifier)
            .HasConversion(storageIdentifier => storageIdentifier.Value, value => new StorageIdentifier(value));
        
        // The key is declared explicitly on the converted Id, so EF Core keys on the wrapper type.
        modelBuilder.Entity<Storage>().HasKey(storage => storage.Id);

        modelBuilder.Entity<Location>()
            .Property(location => location.Id)
            .HasConversion(locationId => locationId.Value, value => new LocationId(value))
            .UseAutoincrement();
        
        modelBuilder.Entity<Location>()
            .Property(location => location.StorageId)
            .HasConversion(storageId => storageId.Value, value => new StorageId(value));
        
        modelBuilder.Entity<Location>()
            .Property(location => location.LocationPath)
            .HasConversion(normalizedPath => normalizedPath.Value, value => new NormalizedPath(value));
        
        modelBuilder.Entity<Location>().HasKey(location => location.Id);

        // Location has a Storage navigation but Storage has no collection back, hence the empty
        // WithMany. Deleting a storage deletes its locations.
        modelBuilder.Entity<Location>()
            .HasOne(location => location.Storage)
            .WithMany()
            .HasForeignKey(location => location.StorageId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Item>()
            .Property(e => e.Id)
            .HasConversion(itemId => itemId.Value, value => new ItemId(value))
            .UseAutoincrement();

        modelBuilder.Entity<Item>()
            .Property(e => e.Identifier)
            .HasConversion(itemIdentifier => itemIdentifier.Value, value => new ItemIdentifier(value));

        // The index is non-unique, so several items may share the same
        // AssetIdentityCollectionHash. It only speeds lookups by that hash.
        modelBuilder.Entity<Item>()
            .HasIndex(item => item.AssetIdentityCollectionHash);

        // Storing the same storage, item and path triple twice fails on save. The same item at two
        // paths in one storage is two rows.
        modelBuilder.Entity<StorageItem>().HasKey(storageItem => new
            { storageItem.StorageId, storageItem.ItemId, storageItem.Path });
        
        modelBuilder.Entity<StorageItem>()
            .Property(storageItem => storageItem.StorageId)
            .HasConversion(storageId => storageId.Value, value => new StorageId(value));
        
        modelBuilder.Entity<StorageItem>()
            .Property(storageItem => storageItem.ItemId)
            .HasConversion(itemId => itemId.Value, value => new ItemId(value));
        
        modelBuilder.Entity<StorageItem>()
            .Property(storageItem => storageItem.Path)
            .HasConversion(normalizedPath => normalizedPath.Value, value => new NormalizedPath(value));
        
        // The checksum is optional, so both directions map null to null. A missing checksum is
        // stored as a NULL column, not as a Checksum wrapping null.
        modelBuilder.Entity<StorageItem>()
            .Property(storageItem => storageItem.Checksum)
            .HasConversion(
                checksum => checksum == null ? null : checksum.Value,
                value => value == null ? null : new Checksum(value));

        // Field names must be unique. Saving a second field with an existing name fails at the
        // database.
        modelBuilder.Entity<MetadataField>()
            .HasIndex(e => e.Name)
            .IsUnique();
        
        modelBuilder.Entity<MetadataField>()
            .Property(e => e.Id)
            .HasConversion(metadataFieldId => metadataFieldId.Value, value => new MetadataFieldId(value))
            .UseAutoincrement();

        modelBuilder.Entity<MetadataField>().HasKey(e => e.Id);

        // Value rows get their own generated key, so identical values for the same field can exist
        // as separate rows.
        modelBuilder.Entity<MetadataFieldValue>()
            .Property(e => e.Id)
            .HasConversion(metadataFieldValueId => metadataFieldValueId.Value, value => new MetadataFieldValueId(value))
            .UseAutoincrement();

        modelBuilder.Entity<MetadataFieldValue>().HasKey(e => e.Id);
        
        modelBuilder.Entity<Asset>()
            .Property(asset => asset.Id)
            .HasConversion(assetId => assetId.Value, value => new AssetId(value))
            .UseAutoincrement();
        
        // The Asset checksum uses the same null-preserving conversion as the StorageItem checksum.
        modelBuilder.Entity<Asset>()
            .Property(asset => asset.Checksum)
            .HasConversion(
                checksum => checksum == null ? null : checksum.Value,
                value => value == null ? null : new Checksum(value));

        modelBuilder.Entity<Asset>().HasKey(asset => asset.Id);
        
        // Many-to-many relationship between Item and MetadataFieldValue
        // Just for custom metadata
        modelBuilder.Entity<Item>()
            .HasMany(item => item.CustomMetadataFieldValues)
            .WithMany(metadataFieldValue => metadataFieldValue.ItemsWithCustomMetadataFieldValue)
            .UsingEntity("ItemCustomMetadataFieldValues",
                metadataFieldValueJoin => metadataFieldValueJoin
                    .HasOne(typeof(MetadataFieldValue))
                    .WithMany()
                    .HasForeignKey("MetadataFieldValuesId"),
                itemJoin => itemJoin
                    .HasOne(typeof(Item))
                    .WithMany()
                    .HasForeignKey("ItemsId"));

        // Many-to-many relationship between Item and Asset
        modelBuilder.Entity<Asset>()
            .HasMany(e => e.Items)
            .WithMany(e => e.Assets)
            .UsingEntity("AssetItems");

        // Many-to-many relationship between Item and MetadataFieldValue
        // Just for default metadata
        modelBuilder.Entity<Item>()
            .HasMany(item => item.DefaultMetadataFieldValues)
            .WithMany(metadataFieldValue => metadataFieldValue.ItemsWithDefaultMetadataFieldValue)
            .UsingEntity("ItemDefaultMetadataFieldValues",
                metadataFieldValueJoin => metadataFieldValueJoin
                    .HasOne(typeof(MetadataFieldValue))
                    .WithMany()
                    .HasForeignKey("MetadataFieldValuesId"),
                itemJoin => itemJoin
                    .HasOne(typeof(Item))
                    .WithMany()
                    .HasForeignKey("ItemsId"));

        // The lambda parameter is named tag, but it receives the TagId being converted, not a Tag.
        modelBuilder.Entity<Tag>()
            .Property(e => e.Id)
            .HasConversion(tag => tag.Value, value => new TagId(value))
            .UseAutoincrement();

        modelBuilder.Entity<Tag>().HasKey(e => e.Id);

        // Tag text is unique, so any tag string is stored once and items share it through ItemTag
        // rows.
        modelBuilder.Entity<Tag>()
            .HasIndex(e => e.Value)
            .IsUnique();

        modelBuilder.Entity<ItemTag>()
            .Property(e => e.TagId)
            .HasConversion(tagId => tagId.Value, value => new TagId(value));

        modelBuilder.Entity<ItemTag>()
            .Property(e => e.ItemId)
            .HasConversion(itemId => itemId.Value, value => new ItemId(value));

        // Type is part of the key, so the same tag may link to the same item once for each Type
        // value but not twice for one Type.
        modelBuilder.Entity<ItemTag>().HasKey(e => new { e.TagId, e.ItemId, e.Type });
        
        // Deleting a tag removes every ItemTag row that points to it.
        modelBuilder.Entity<ItemTag>()
            .HasOne(e => e.Tag)
            .WithMany(e => e.ItemTags)
            .HasForeignKey(e => e.TagId)
            .OnDelete(DeleteBehavior.Cascade);            
        
        // Deleting an item likewise removes its ItemTag rows, leaving the Tag rows in place.
        modelBuilder.Entity<ItemTag>()
            .HasOne(e => e.Item)
            .WithMany(e => e.ItemTags)
            .HasForeignKey(e => e.ItemId)
            .OnDelete(DeleteBehavior.Cascade);
        
        modelBuilder.Entity<Collection>()
            .Property(e => e.Id)
            .HasConversion(collectionId => collectionId.Value, value => new CollectionId(value))
            .UseAutoincrement();

        modelBuilder.Entity<Collection>()
            .HasKey(e => e.Id);
        
        // NOCASE is SQLite's built-in collation that folds ASCII letter case. It applies to
        // comparisons and to the index declared next.
        modelBuilder.Entity<Collection>()
            .Property(e => e.Name)
            .UseCollation("NOCASE");
        
        // With the NOCASE collation, this index treats "Trips" and "trips" as the same name, so
        // the second insert fails.
        modelBuilder.Entity<Collection>()
            .HasIndex(e => e.Name)
            .IsUnique();

        modelBuilder.Entity<CollectionItem>()
            .Property(e => e.CollectionId)
            .HasConversion(collectionId => collectionId.Value, value => new CollectionId(value));
        
        modelBuilder.Entity<CollectionItem>()
            .Property(e => e.ItemId)
            .HasConversion(itemId => itemId.Value, value => new ItemId(value));
        
        // One row per collection and item pair, so adding an item to a collection it already holds
        // fails on save.
        modelBuilder.Entity<CollectionItem>()
            .HasKey(e => new { e.CollectionId, e.ItemId });
        
        // Deleting a collection removes its membership rows but not the items themselves.
        modelBuilder.Entity<CollectionItem>()
            .HasOne(e => e.Collection)
            .WithMany(e => e.CollectionItems)
            .HasForeignKey(e => e.CollectionId)
            .OnDelete(DeleteBehavior.Cascade);
        
        // Deleting an item removes it from every collection it belonged to.
        modelBuilder.Entity<CollectionItem>()
            .HasOne(e => e.Item)
            .WithMany(e => e.CollectionItems)
            .HasForeignKey(e => e.ItemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
