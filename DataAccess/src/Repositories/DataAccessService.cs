/*
 * Prepares the database at startup. InitializeDataAccessAsync works on one context and runs its
 * steps in a fixed order. It adopts a beta migration history, rejects a database carrying
 * migrations this build does not know, switches SQLite to write-ahead logging, backs up and
 * applies pending migrations, and finally deletes metadata field values that no item references.
 * Backups copy the SQLite file into the same directory under a timestamped name, and any other
 * data access type throws. The context is disposed whether or not a step fails.
 */
namespace DataAccess.Repositories;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataAccess.Context;
using DataAccess.Entities;
using DataAccess.Interfaces;
using Domain.Exceptions;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
public class DataAccessService : IDataAccessService
{
    private readonly ICanopyContextFactory _contextFactory;
    private readonly ILogger<DataAccessService> _logger;
    public DataAccessService(ICanopyContextFactory contextFactory, ILogger<DataAccessService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }
    public async Task InitializeDataAccessAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var context = _contextFactory.Create(dataAccessSettings);
        try
        {
            // Adoption runs first so that the version check and the pending-migration list see the
            // rewritten history rather than the beta IDs.
            await AdoptBetaDatabaseAsync(context, dataAccessSettings, cancellationToken);
            await ThrowIfDatabaseVersionIsNewer(context, cancellationToken);
            await EnableWriteAheadLoggingAsync(context, cancellationToken);
            // After a beta adoption the history holds only the initial migration, so every later
            // migration shows up here as pending.
            var pendingMigrations = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
            if (pendingMigrations.Count == 0)
            {
                _logger.LogInformation("No pending migrations found. Database is up to date.");
            }
            else
            {
                await ApplyMigrationsAsync(context, dataAccessSettings, pendingMigrations.Count, cancellationToken);
            }
            // Runs on every start, whether or not anything was migrated.
            await DeleteUnreferencedMetadataFieldValuesAsync(context, cancellationToken);
        }
        finally
        {
            context?.Dispose();
        }
    }
    private async Task ApplyMigrationsAsync(
        CanopyContext context,
        DataAccessSettings dataAccessSettings,
        int pendingMigrationsCount,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Found {Count} pending migration(s). Applying migrations...", pendingMigrationsCount);
        // The backup is taken before MigrateAsync, so a failed migration still leaves a copy of
        // the pre-migration file. The error is logged and rethrown to the caller.
        await CreateDatabaseBackupAsync(dataAccessSettings, cancellationToken);
        try
        {
            await context.Database.MigrateAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply migrations.");
            throw;
        }
        _logger.LogInformation("Successfully applied {Count} migration(s).", pendingMigrationsCount);
    }
    private async Task DeleteUnreferencedMetadataFieldValuesAsync(
        CanopyContext context,
        CancellationToken cancellationToken)
    {
        // A value is deleted only when neither the custom nor the default relationship links it to
        // any item. ExecuteDeleteAsync issues one set-based DELETE without loading entities and
        // returns the affected row count.
        var deletedCount = await context.MetadataFieldValues
            .Where(metadataFieldValueEntity =>
                !metadataFieldValueEntity.ItemsWithCustomMetadataFieldValue.Any() &&
                !metadataFieldValueEntity.ItemsWithDefaultMetadataFieldValue.Any())
            .ExecuteDeleteAsync(cancellationToken);
        _logger.LogInformation("Deleted {Count} unreferenced metadata field value(s).", deletedCount);
    }
    private async Task CreateDatabaseBackupAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken)
    {
        switch (dataAccessSettings.DataAccessType)
        {
            case DataAccessType.SQLITE:
                await BackupSqliteDatabaseAsync(dataAccessSettings, cancellationToken);
                break;
            default:
                // Only SQLite has a backup path, so any other type fails here before any migration
                // is attempted.
                throw new ArgumentOutOfRangeException(nameof(dataAccessSettings.DataAccessType), dataAccessSettings.DataAccessType, null);
        }
    }
    private async Task BackupSqliteDatabaseAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken)
    {
        // The ConnectionString setting is used as the database file path. If no file exists there,
        // as on a first run, there is nothing to back up.
        var sourcePath = dataAccessSettings.ConnectionString;
        if (!File.Exists(sourcePath))
        {
            _logger.LogInformation("Database file does not exist yet. Skipping backup.");
            return;
        }
        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var fileName = Path.GetFileName(sourcePath);
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // For example, a source named canopy.db yields backup_<yyyyMMdd>_<HHmmss>_canopy.db beside
        // it, using local time to the second.
        var backupFileName = $"backup_{timestamp}_{fileName}";
        var backupPath = Path.Combine(directory, backupFileName);
        _logger.LogInformation("Creating database backup at: {BackupPath}", backupPath);
        try
        {
            // The source opens read-only, and pooling is disabled on both connections so neither
            // file stays open after the await using disposals. Both connections use the configured
            // password.
            var sourceConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = sourcePath,
                Mode = SqliteOpenMode.ReadOnly,
                Password = dataAccessSettings.Password,
                Pooling = false
            }.ToString();
            var backupConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Password = dataAccessSettings.Password,
                Pooling = false
            }.ToString();
            await using var sourceConnection = new SqliteConnection(sourceConnectionString);
            await using var backupConnection = new SqliteConnection(backupConnectionString);
            await sourceConnection.OpenAsync(cancellationToken);
            await backupConnection.OpenAsync(cancellationToken);
            // SQLite's online backup API copies every page of the source database into the new
            // file.
            sourceConnection.BackupDatabase(backupConnection);
            _logger.LogInformation("Database backup created successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create database backup.");
            throw;
        }
    }
    /// <summary>
    /// The order must stay ordinal-ascending, because AdoptBetaDatabaseAsync sorts the applied IDs
    /// ordinally and compares them element by element with SequenceEqual.
    /// </summary>
    private static readonly string[] BetaMigrations =
    [
        "20260127101845_InitialCreate",
        "20260128173146_AddTagEntities",
        "20260224125010_AddChecksumToAsset",
        "20260224132644_AddFileSizeToStorageItem",
        "20260520104936_AddDefaultMetadataFieldValues",
        "20260520174824_RenameItemMetadataFieldValuesToItemCustomMetadataFieldValues",
        "20260625120000_AddProcessedJobsToItem",
        "20260710144712_ChangeStorageIdentifierToString",
        "20260710150000_NormalizeLegacyStorageIdentifiers",
        "20260722090000_AddAssetIdentityCollectionHashToItem",
        "20260728141557_AddFailedJobsToItem",
        "20260815090000_AddCollections",
        "20260816090000_HideItems"
    ];
    // A beta catalogue's history is rewritten to the first current migration before migrating.
    private async Task AdoptBetaDatabaseAsync(
        CanopyContext context,
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken)
    {
        // Sorting makes the comparison independent of the order in which EF returns the history.
        var appliedMigrations = (await context.Database.GetAppliedMigrationsAsync(cancellationToken))
            .Order(StringComparer.Ordinal);
        // Only the exact beta catalogue qualifies: an unrecognised migration could be a newer
        // release migration that must be preserved rather than adopted.
        if (!appliedMigrations.SequenceEqual(BetaMigrations))
        {
            return;
        }
        _logger.LogInformation("Beta catalogue found. Rewriting migration history to Initial...");
        await CreateDatabaseBackupAsync(dataAccessSettings, cancellationToken);
        // GetMigrations lists the assembly's migrations in ID order, so First is the current
        // initial migration.
        var initialMigration = context.Database.GetMigrations().First();
        // The delete and insert share one transaction, so a failure leaves the beta history intact
        // rather than an empty table.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        await context.Database.ExecuteSqlRawAsync(
            "DELETE FROM \"__EFMigrationsHistory\"",
            cancellationToken);
        // The {0} and {1} placeholders become command parameters. The single row marks only the
        // initial migration as applied, so MigrateAsync treats every later migration as pending.
        await context.Database.ExecuteSqlRawAsync(
            "INSERT INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES ({0}, {1})",
            [initialMigration, ProductInfo.GetVersion()],
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _logger.LogInformation("Migration history rewritten to {Migration}.", initialMigration);
    }
    private async Task EnableWriteAheadLoggingAsync(
        CanopyContext context,
        CancellationToken cancellationToken)
    {
        var connection = context.Database.GetDbConnection();
        await context.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            // The scalar result is the journal mode SQLite actually ended up in. It is logged, not
            // checked.
            command.CommandText = "PRAGMA journal_mode=WAL;";
            var result = await command.ExecuteScalarAsync(cancellationToken);
            _logger.LogInformation("SQLite journal mode: {JournalMode}", result);
        }
        finally
        {
            // The connection was opened explicitly, so it must be closed explicitly to return the
            // context to opening connections per operation.
            await context.Database.CloseConnectionAsync();
        }
    }
    private static async Task ThrowIfDatabaseVersionIsNewer(CanopyContext context, CancellationToken cancellationToken = default)
    {
        var appliedMigrations = (await context.Database.GetAppliedMigrationsAsync(cancellationToken)).ToList();
        var requiredMigrations = context.Database.GetMigrations().ToList();
        // An applied ID missing from the assembly's migrations means a newer build migrated this
        // database. For example, applied {A,B,C} against known {A,B} leaves C, so the method
        // throws. Known but unapplied migrations pass, since they are simply pending.
        if (appliedMigrations.Except(requiredMigrations).Any())
        {
            throw new IncompatibleDatabaseVersionException();
        }
    }
}
