/*
 * Declares the vector-store contract for item embeddings: ensuring the collection exists, writing,
 * reading, searching and deleting vectors, with every call taking VectorStoreSettings first.
 */
using Domain.Models;
using Domain.Types;

namespace Domain.Interfaces.Repositories
{
    public interface IEmbeddingRepository
    {
        Task EnsureCollectionExistsAsync(
            VectorStoreSettings vectorStoreSettings,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Upsert and GetEmbeddingAsync key a vector by ItemIdentifier together with PoolingType,
        /// while DeleteAsync takes identifiers only.
        /// </summary>
        Task UpsertEmbeddingAsync(
            VectorStoreSettings vectorStoreSettings,
            ItemIdentifier itemIdentifier,
            PoolingType poolingType,
            float[] embedding,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// topK is the number of results asked for; pooling defaults to Mean here but must be given
        /// explicitly for upsert and get.
        /// </summary>
        Task<IReadOnlyList<EmbeddingSearchResult>>
        SearchAsync(
            VectorStoreSettings vectorStoreSettings,
            float[] queryEmbedding,
            int topK,
            PoolingType poolingType = PoolingType.Mean,
            CancellationToken cancellationToken = default);

        Task<float[]>
        GetEmbeddingAsync(
            VectorStoreSettings vectorStoreSettings,
            ItemIdentifier itemIdentifier,
            PoolingType poolingType,
            CancellationToken cancellationToken = default);

        Task DeleteAsync(
            VectorStoreSettings vectorStoreSettings,
            IEnumerable<ItemIdentifier> itemIdentifiers,
            CancellationToken cancellationToken = default);
    }
}
