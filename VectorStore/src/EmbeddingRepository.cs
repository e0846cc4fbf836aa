/*
 * Stores, searches, reads and deletes item embeddings. Each method builds a collection from the
 * settings passed in, runs one operation and disposes it, so the repository holds no state beyond
 * the factory. A record's key joins the item identifier and the pooling type, so one item can hold
 * one embedding per pooling type. Upsert, get and delete all rebuild that key through
 * ItemEmbeddingRecord.CreateKey.
 */
using System.Linq.Expressions;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.VectorData;
using VectorStore.Interfaces;

namespace VectorStore;

public class EmbeddingRepository : IEmbeddingRepository
{
    private readonly IEmbeddingCollectionFactory _embeddingCollectionFactory;
    
    public EmbeddingRepository(IEmbeddingCollectionFactory embeddingCollectionFactory)
    {
        _embeddingCollectionFactory = embeddingCollectionFactory;
    }
    
    public async Task EnsureCollectionExistsAsync(VectorStoreSettings vectorStoreSettings, CancellationToken cancellationToken = default)
    {
        using VectorStoreCollection<string, ItemEmbeddingRecord> _vectorStoreCollection = _embeddingCollectionFactory.Create(vectorStoreSettings);
        await _vectorStoreCollection.EnsureCollectionExistsAsync(cancellationToken);
    }

    public async Task UpsertEmbeddingAsync(VectorStoreSettings vectorStoreSettings, ItemIdentifier itemIdentifier, PoolingType poolingType, float[] embedding, CancellationToken cancellationToken = default)
    {
        using VectorStoreCollection<string, ItemEmbeddingRecord> _vectorStoreCollection = _embeddingCollectionFactory.Create(vectorStoreSettings);
        ItemEmbeddingRecord record = new()
        {
            Key = ItemEmbeddingRecord.CreateKey(itemIdentifier, poolingType),
            ItemIdentifier = (string)itemIdentifier,
            PoolingType = (int)poolingType,
            Embedding = embedding
        };
        // Writing an existing key replaces that item's embedding for the same pooling type.
        await _vectorStoreCollection.UpsertAsync(record, cancellationToken);
    }

    public async Task<IReadOnlyList<EmbeddingSearchResult>> SearchAsync(VectorStoreSettings vectorStoreSettings, float[] queryEmbedding, int topK, PoolingType poolingType = default, CancellationToken cancellationToken = default)
    {
        using VectorStoreCollection<string, ItemEmbeddingRecord> _vectorStoreCollection = _embeddingCollectionFactory.Create(vectorStoreSettings);
        
        List<EmbeddingSearchResult> embeddingSearchResults = [];
        // Only records with this pooling type's integer value are searched. The default argument
        // selects the enum's zero value.
        int poolingTypeValue = (int)poolingType;
        VectorSearchOptions<ItemEmbeddingRecord> embeddingSearchOptions = new()
        {
            Filter = itemEmbeddingRecord => itemEmbeddingRecord.PoolingType == poolingTypeValue
        };
        
        await foreach (VectorSearchResult<ItemEmbeddingRecord> result in _vectorStoreCollection.SearchAsync(queryEmbedding, topK, embeddingSearchOptions, cancellationToken))
        {
            // Records whose identifier does not parse as a GUID are skipped, so fewer than topK
            // results can come back.
            if (result.Record?.ItemIdentifier is not null && Guid.TryParse(result.Record.ItemIdentifier, out Guid itemIdentifier))
            {
                // The score is a cosine distance, so similarity is one minus it. A distance of
                // 0.25 gives 0.75, and a missing score counts as distance 1, giving similarity 0.
                float similarity = 1f - (float)(result.Score ?? 1f);
                embeddingSearchResults.Add(new EmbeddingSearchResult(new ItemIdentifier(itemIdentifier), similarity));
            }
        }
        
        return embeddingSearchResults;
    }

    public async Task<float[]?> GetEmbeddingAsync(VectorStoreSettings vectorStoreSettings, ItemIdentifier itemIdentifier, PoolingType poolingType, CancellationToken cancellationToken = default)
    {
        using VectorStoreCollection<string, ItemEmbeddingRecord> _vectorStoreCollection = _embeddingCollectionFactory.Create(vectorStoreSettings);
        // Vectors are excluded from reads unless IncludeVectors is set. The method returns null
        // when no record has this key.
        ItemEmbeddingRecord? embeddingData = await _vectorStoreCollection.GetAsync(ItemEmbeddingRecord.CreateKey(itemIdentifier, poolingType), new RecordRetrievalOptions { IncludeVectors = true }, cancellationToken);
        return embeddingData?.Embedding;
    }

    public async Task DeleteAsync(VectorStoreSettings vectorStoreSettings, IEnumerable<ItemIdentifier> itemIdentifiers, CancellationToken cancellationToken = default)
    {
        using VectorStoreCollection<string, ItemEmbeddingRecord> _vectorStoreCollection = _embeddingCollectionFactory.Create(vectorStoreSettings);

        // A key is built for every pooling type of each item, so 2 items with 3 pooling types give
        // 6 keys, whether or not each record exists.
        IEnumerable<string> itemEmbeddingRecordKeys = itemIdentifiers.SelectMany(itemIdentifier => Enum.GetValues<PoolingType>().Select(poolingType => ItemEmbeddingRecord.CreateKey(itemIdentifier, poolingType)));
        
        // Keys are deleted in batches of at most 500, so 1,200 keys take calls of 500, 500 and
        // 200.
        foreach (string[] keysToDelete in itemEmbeddingRecordKeys.Chunk(500))
            await _vectorStoreCollection.DeleteAsync(keysToDelete, cancellationToken);
    }
}
