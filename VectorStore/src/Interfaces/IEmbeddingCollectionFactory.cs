/*
 * Abstracts building an embedding-record collection from store settings for each repository call.
 */
using Domain.Models;

namespace VectorStore.Interfaces;

using Microsoft.Extensions.VectorData;

public interface IEmbeddingCollectionFactory
{
    VectorStoreCollection<string, ItemEmbeddingRecord> Create(VectorStoreSettings vectorStoreSettings);
}
