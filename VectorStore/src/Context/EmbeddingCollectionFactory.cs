/*
 * Builds a sqlite-vec collection of embedding records from store settings. Create picks the store
 * type, and CreateSqliteCollection maps the record's four properties onto a schema: a string key,
 * an indexed integer pooling field and a cosine-distance vector sized by the configured
 * dimensions. Each call constructs a new collection object, which the caller disposes.
 */
using CommunityToolkit.VectorData.SqliteVec;
using Domain.Models;
using Domain.Types;
using VectorStore.Interfaces;

namespace VectorStore.Context;

using Microsoft.Extensions.VectorData;

public class EmbeddingCollectionFactory : IEmbeddingCollectionFactory
{
    /// <summary>
    /// Only the SQLite (sqlite-vec) store type is handled; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public VectorStoreCollection<string, ItemEmbeddingRecord> Create(VectorStoreSettings vectorStoreSettings) =>
        vectorStoreSettings.VectorStoreType switch
        {
            VectorStoreType.SQLITE => CreateSqliteCollection(vectorStoreSettings.ConnectionString, vectorStoreSettings.Dimensions),
            _ => throw new ArgumentOutOfRangeException(nameof(vectorStoreSettings.VectorStoreType), vectorStoreSettings.VectorStoreType, null)
        };

    private static SqliteCollection<string, ItemEmbeddingRecord> CreateSqliteCollection(string connectionString, int dimensions)
    {
        // The configured value becomes the SQLite data source, so "embeddings.db" turns into "Data
        // Source=embeddings.db".
        string formattedConnectionString = $"Data Source={connectionString}";
        // PoolingType is marked indexed because the repository's search filters on it. The vector
        // length here must match the length of stored and query embeddings.
        SqliteCollectionOptions options = new()
        {
            Definition = new VectorStoreCollectionDefinition
            {
                Properties =
                [
                    new VectorStoreKeyProperty(nameof(ItemEmbeddingRecord.Key), typeof(string)),
                    new VectorStoreDataProperty(nameof(ItemEmbeddingRecord.ItemIdentifier), typeof(string)),
                    new VectorStoreDataProperty(nameof(ItemEmbeddingRecord.PoolingType), typeof(int)) { IsIndexed = true },
                    new VectorStoreVectorProperty(nameof(ItemEmbeddingRecord.Embedding), dimensions) { Type = typeof(float[]), DistanceFunction = DistanceFunction.CosineDistance }
                ]
            }
        };

        // Every settings value shares the table name "item_embeddings", so stores differ only by
        // connection string.
        return new SqliteCollection<string, ItemEmbeddingRecord>(formattedConnectionString, "item_embeddings", options);
    }
}
