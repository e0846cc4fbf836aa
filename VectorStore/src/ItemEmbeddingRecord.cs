/*
 * One stored embedding: the item identifier as text, the pooling type as its integer and the
 * vector. CreateKey joins identifier and pooling number, e.g. "<identifier>_1".
 */
using Domain.Models;
using Domain.Types;

namespace VectorStore;

public class ItemEmbeddingRecord
{
    public string Key { get; set; } = string.Empty;
    
    public required string ItemIdentifier { get; set; }
    
    public required int PoolingType { get; set; }

    public required float[] Embedding { get; set; }
    
    public static string CreateKey(ItemIdentifier itemIdentifier, PoolingType poolingType) => $"{itemIdentifier}_{(int)poolingType}";
}
