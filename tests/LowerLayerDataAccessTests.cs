/*
 * Checks the repositories against a real SQLite file, migrated through DataAccessService the way
 * the program starts. xUnit makes a new instance for each test, so each test gets its own
 * temporary folder and database, deleted in Dispose. Each test calls InitializeAsync first, then
 * builds repositories over the shared factory and settings. Results are checked through the
 * repositories and also by raw SQL through Query. Backups that migration writes as backup_* files
 * next to the database are counted in that same folder.
 */
using DataAccess.Context;
using DataAccess.Repositories;
using Domain.Exceptions;
using Domain.Models;
using Domain.Types;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests;

/// <summary>
/// Repositories on a real SQLite file, migrated the way the program starts: DataAccessService.
/// </summary>
public sealed class LowerLayerDataAccessTests : IDisposable
{
    /// <summary>
    /// One folder per test instance holds the database and any backups that migration writes, so
    /// the backup counts below see only this test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lower-da-").FullName;
    private readonly DataAccessSettings _settings;
    /// <summary>
    /// The migration service and every repository share this factory, so they all open the same
    /// file through _settings.
    /// </summary>
    private readonly CanopyContextFactory _factory = new();

    /// <summary>
    /// Query passes ConnectionString straight into "Data Source=", so here it is the database
    /// file's path.
    /// </summary>
    public LowerLayerDataAccessTests() =>
        _settings = new DataAccessSettings(DataAccessType.SQLITE, Path.Combine(_folder, "catalogue.db"));

    /// <summary>
    /// Recursive delete removes the database, its WAL side files and any backups.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each call runs the startup migration again; tests call it twice to see what a second start
    /// does to an existing file.
    /// </summary>
    private Task InitializeAsync() =>
        new DataAccessService(_factory, NullLogger<DataAccessService>.Instance).InitializeDataAccessAsync(_settings);

    /// <summary>
    /// Returns column 0 of each row as text. DELETE and INSERT statements also go through here and
    /// give back an empty list.
    /// </summary>
    private List<string> Query(string sql)
    {
        // Pooling=False makes disposing the connection really close the file, so no pooled handle
        // stays open between raw queries and the repositories.
        using var connection = new SqliteConnection($"Data Source={_settings.ConnectionString};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>
    /// The default id and a new identifier let the repository assign both; callers use the returned
    /// model for its Id.
    /// </summary>
    private async Task<StorageModel> AddStorageAsync(string name) =>
        await new StorageRepository(_factory).AddStorageAsync(_settings, new StorageModel(StorageId.Default, StorageIdentifier.New, name, null!));

    /// <summary>
    /// Builds one storage link per storage id, with a backslash path that ends in a separator. The
    /// items test expects it to read back equal to NormalizedPath("clips/a").
    /// </summary>
    private static ItemModel NewItem(string name, IEnumerable<StorageId> storageIds, params AssetModel[] assets) =>
        ItemModel.New(name, ItemType.VIDEO_AUDIO,
            [.. storageIds.Select(id => new StorageItemModel(id, ItemId.Default, new NormalizedPath($"clips\\{name}\\"), DateTime.UnixEpoch, DateTime.UnixEpoch, FileState.OK, 10))],
            assets);

    /// <summary>
    /// No checksum is given, and the items test checks that it reads back as null.
    /// </summary>
    private static AssetModel Asset(string fileName, long size) => new(AssetId.Default, AssetType.AV, fileName, size);

    [Fact]
    public async Task Initialize_MigratesFreshFileOnce_AndBacksUpOnlyWhenMigrating()
    {
        // The second run finds no pending migration, which the assertions below rely on.
        await InitializeAsync();
        await InitializeAsync();

        var tables = Query("SELECT name FROM sqlite_master WHERE type = 'table'");
        // Superset, because the file also holds tables not listed, such as the migration history
        // table.
        Assert.Superset(new HashSet<string> { "Items", "Storages", "StorageItems", "Locations", "MetadataFields", "MetadataFieldValues", "Assets", "AssetItems", "Tags", "ItemTags", "Collections", "CollectionItems", "ItemCustomMetadataFieldValues", "ItemDefaultMetadataFieldValues" }, tables.ToHashSet());
        // A fresh file records exactly one migration id.
        Assert.Single(Query("SELECT MigrationId FROM __EFMigrationsHistory"));
        // The journal mode is stored in the file, so the raw connection sees WAL.
        Assert.Equal("wal", Query("PRAGMA journal_mode").Single());
        // Only the first run had migrations to apply, so only it took a backup.
        Assert.Single(Directory.GetFiles(_folder, "backup_*"));
    }

    [Fact]
    public async Task Initialize_AdoptsTheBetaHistory_AndRefusesAnUnknownMigration()
    {
        await InitializeAsync();
        // The one id a fresh migration records; the adoption below must end with exactly this
        // history.
        var initial = Query("SELECT MigrationId FROM __EFMigrationsHistory").Single();
        string[] beta = ["20260127101845_InitialCreate", "20260128173146_AddTagEntities", "20260224125010_AddChecksumToAsset", "20260224132644_AddFileSizeToStorageItem", "20260520104936_AddDefaultMetadataFieldValues", "20260520174824_RenameItemMetadataFieldValuesToItemCustomMetadataFieldValues", "20260625120000_AddProcessedJobsToItem", "20260710144712_ChangeStorageIdentifierToString", "20260710150000_NormalizeLegacyStorageIdentifiers", "20260722090000_AddAssetIdentityCollectionHashToItem", "20260728141557_AddFailedJobsToItem", "20260815090000_AddCollections", "20260816090000_HideItems"];
        // Swaps the history for the earlier migration ids, as a file from the older build would
        // carry them.
        Query("DELETE FROM __EFMigrationsHistory");
        foreach (var id in beta)
            Query($"INSERT INTO __EFMigrationsHistory VALUES ('{id}', '9.0.0')");
        // Clears the first run's backup, so the count below reflects only the adoption run.
        Array.ForEach(Directory.GetFiles(_folder, "backup_*"), File.Delete);

        await InitializeAsync();

        // The known older history is replaced by the single current id, not merged with it.
        Assert.Equal([initial], Query("SELECT MigrationId FROM __EFMigrationsHistory"));
        // Adopting changed the file, so a backup was taken.
        Assert.Single(Directory.GetFiles(_folder, "backup_*"));

        // An id this program's migrations do not contain.
        Query("INSERT INTO __EFMigrationsHistory VALUES ('29990101000000_Newer', '99.0.0')");
        // Startup refuses the file with this exception rather than proceeding.
        await Assert.ThrowsAsync<IncompatibleDatabaseVersionException>(InitializeAsync);
    }

    [Fact]
    public async Task Items_AreStoredWithTheirAssets_FoundByAssetIdentity_AndHidden()
    {
        await InitializeAsync();
        var storage = await AddStorageAsync("Drive A");
        var items = new ItemRepository(_factory);

        // Both items go in one call; "a" carries two assets, "b" carries one.
        var added = (await items.AddOrUpdateItemsAsync(_settings, [NewItem("a", [storage.Id], Asset("a.mov", 100), Asset("a.wav", 7)), NewItem("b", [storage.Id], Asset("b.mov", 100))])).ToList();

        // Every returned item has an id assigned by the store.
        Assert.All(added, item => Assert.NotEqual(ItemId.Default, item.Id));
        var read = (await items.GetItemsAsync(_settings, [storage.Id])).Single(item => item.Name == "a");
        Assert.Equal(new NormalizedPath("clips/a"), read.StorageItems.Single().NormalizedItemPath);
        // Sorted, so the check does not depend on the order rows come back in.
        Assert.Equal(["a.mov", "a.wav"], read.Assets.Select(asset => asset.FileName).Order());
        Assert.Null(read.Assets.First().Checksum);

        // An item is found when a collection holds its assets' names and sizes, in any order.
        var found = await items.GetItemsByAssetIdentityCollectionsAsync(_settings, [[new AssetIdentity("a.wav", 7), new AssetIdentity("a.mov", 100)], [new AssetIdentity("b.mov", 99)]]);
        // The second collection asks for b.mov with size 99 while 100 is stored, so only "a"
        // matches.
        Assert.Equal(["a"], found.Select(item => item.Name));

        await items.HideItemAsync(_settings, read.Id);
        // GetItemsByIdsAsync still returns a hidden item, now flagged IsHidden.
        Assert.True((await items.GetItemsByIdsAsync(_settings, [read.Id])).Single().IsHidden);
    }

    [Fact]
    public async Task Tags_AreSharedByValue_AndDeletedWithTheirLastLabel()
    {
        await InitializeAsync();
        var storage = await AddStorageAsync("Drive A");
        var added = (await new ItemRepository(_factory).AddOrUpdateItemsAsync(_settings, [NewItem("a", [storage.Id]), NewItem("b", [storage.Id])])).ToList();
        var tags = new ItemTagRepository(_factory);
        // Builds a user-created label by value with default ids; the repository matches the tag by
        // its Value.
        ItemTagModel Label(string value) => new(TagId.Default, ItemId.Default, TagType.USERCREATED, new TagModel(TagId.Default, value));

        await tags.AddOrUpdateItemTagsAsync(_settings, added[0].Id, [Label("sunset"), Label("beach")]);
        // "sunset" already exists from the first item, so the second item links to the same tag
        // row.
        var second = await tags.AddOrUpdateItemTagsAsync(_settings, added[1].Id, [Label("sunset")]);

        Assert.Equal(["sunset"], second.Select(label => label.Tag.Value));
        // Two rows, not three: one Tags row per value.
        Assert.Equal(["beach", "sunset"], Query("SELECT Value FROM Tags ORDER BY Value"));
        // A label added to an item that holds others comes back alone, as the inspector adds it to the ones it shows.
        Assert.Equal(["dusk"], (await tags.AddOrUpdateItemTagsAsync(_settings, added[0].Id, [Label("dusk")])).Select(label => label.Tag.Value));

        // Removes all three of item a's labels.
        await tags.DeleteItemTagsAsync(_settings, added[0].Id, [Label("sunset"), Label("beach"), Label("dusk")]);

        Assert.Empty(await tags.GetItemTagsAsync(_settings, added[0].Id));
        // "sunset" stays because item b still has it; "beach" and "dusk" lost their last label and
        // are deleted.
        Assert.Equal(["sunset"], Query("SELECT Value FROM Tags"));
    }

    [Fact]
    public async Task Collections_HoldKnownItemsOnce_AndNamesAreUniqueIgnoringCase()
    {
        await InitializeAsync();
        var storage = await AddStorageAsync("Drive A");
        var item = (await new ItemRepository(_factory).AddOrUpdateItemsAsync(_settings, [NewItem("a", [storage.Id])])).Single();
        var collections = new CollectionRepository(_factory);

        var films = await collections.AddCollectionAsync(_settings, "Films");
        Assert.NotEqual(CollectionId.Default, films.Id);
        // "films" differs from "Films" only in case; any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => collections.AddCollectionAsync(_settings, "films"));

        // The id is passed twice but is stored once.
        Assert.Equal([item.Id], (await collections.AddItemsToCollectionAsync(_settings, films.Id, [item.Id, item.Id])).ItemIds);
        // An item id that was never added is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => collections.AddItemsToCollectionAsync(_settings, films.Id, [new ItemId(999)]));
        Assert.Equal("Shots", (await collections.RenameCollectionAsync(_settings, films.Id, "Shots")).Name);
        // Removing returns the collection, now with no items.
        Assert.Empty((await collections.RemoveItemsFromCollectionAsync(_settings, films.Id, [item.Id])).ItemIds);

        await collections.DeleteCollectionAsync(_settings, films.Id);
        Assert.Empty(await collections.GetCollectionsAsync(_settings));
    }

    [Fact]
    public async Task MetadataValues_AreSharedRows_DefaultsSkipEmpty_AndUnreferencedOnesGoAtStart()
    {
        await InitializeAsync();
        var storage = await AddStorageAsync("Drive A");
        var added = (await new ItemRepository(_factory).AddOrUpdateItemsAsync(_settings, [NewItem("a", [storage.Id]), NewItem("b", [storage.Id])])).ToList();
        var custom = new CustomMetadataFieldValueRepository(_factory);
        var defaults = new DefaultMetadataFieldValueRepository(_factory);

        // Both items get the same field and value, which the next check expects to be stored as
        // one shared row.
        await custom.AddOrUpdateMetadataFieldValuesAsync(_settings, added[0].Id, [MetadataFieldValueModel.New("Scene", "", "12")]);
        await custom.AddOrUpdateMetadataFieldValuesAsync(_settings, added[1].Id, [MetadataFieldValueModel.New("Scene", "", "12")]);
        Assert.Single(Query("SELECT Value FROM MetadataFieldValues"));

        // Item a moves to "13"; the "12" row stays because item b still references it.
        var updated = await custom.AddOrUpdateMetadataFieldValuesAsync(_settings, added[0].Id, [MetadataFieldValueModel.New("Scene", "", "13")]);
        Assert.Equal("13", updated.Single().Value);
        // A default value that is empty is not stored, so the call returns nothing.
        Assert.Empty(await defaults.AddOrUpdateMetadataFieldValuesAsync(_settings, added[0].Id, [MetadataFieldValueModel.New("Take", "", "")]));

        // Item b's "12" is now unreferenced, but the row stays until the next start.
        await custom.DeleteMetadataFieldValuesForMetadataFieldsAsync(_settings, added[1].Id, [new MetadataFieldModel(MetadataFieldId.Default, "Scene", "")]);
        Assert.Empty(await custom.GetMetadataFieldValuesAsync(_settings, added[1].Id));
        Assert.Equal(["12", "13"], Query("SELECT Value FROM MetadataFieldValues ORDER BY Value"));

        // A second start drops values that no item references, leaving only "13".
        await InitializeAsync();
        Assert.Equal(["13"], Query("SELECT Value FROM MetadataFieldValues"));
    }

    [Fact]
    public async Task DeleteStorage_RemovesItsOwnItems_KeepsSharedOnes_AndOrphansGo()
    {
        await InitializeAsync();
        var driveA = await AddStorageAsync("Drive A");
        var driveB = await AddStorageAsync("Drive B");
        // Raw insert, since no repository is used here to add a location.
        Query($"INSERT INTO Locations (StorageId, LocationPath) VALUES ({driveA.Id.Value}, 'clips')");
        var items = new ItemRepository(_factory);
        // "only" is on drive A alone; "shared" is on drives A and B.
        var added = (await items.AddOrUpdateItemsAsync(_settings, [NewItem("only", [driveA.Id], Asset("only.mov", 1)), NewItem("shared", [driveA.Id, driveB.Id], Asset("shared.mov", 2))])).ToList();
        var tags = new ItemTagRepository(_factory);
        await tags.AddOrUpdateItemTagsAsync(_settings, added[0].Id, [new ItemTagModel(TagId.Default, ItemId.Default, TagType.USERCREATED, new TagModel(TagId.Default, "gone"))]);
        await tags.AddOrUpdateItemTagsAsync(_settings, added[1].Id, [new ItemTagModel(TagId.Default, ItemId.Default, TagType.USERCREATED, new TagModel(TagId.Default, "kept"))]);

        // Deleting drive A should remove "only" with its asset, tag and A's location, while
        // "shared" survives with just its B link.
        await new StorageRepository(_factory).DeleteStorageAsync(_settings, driveA.Id);

        Assert.Equal(["Drive B"], (await new StorageRepository(_factory).GetStoragesAsync(_settings)).Select(storage => storage.Name));
        var left = (await items.GetItemsByIdsAsync(_settings, added.Select(item => item.Id))).Single();
        Assert.Equal("shared", left.Name);
        Assert.Equal([driveB.Id], left.StorageItems.Select(storageItem => storageItem.StorageId));
        // shared.mov is the only asset left, because only.mov left with its item.
        Assert.Equal(["shared.mov"], Query("SELECT FileName FROM Assets"));
        Assert.Equal(["kept"], Query("SELECT Value FROM Tags"));
        Assert.Empty(Query("SELECT LocationPath FROM Locations"));
    }
}
