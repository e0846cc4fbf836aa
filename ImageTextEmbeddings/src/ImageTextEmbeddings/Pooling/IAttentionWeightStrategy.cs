namespace ImageTextEmbeddings.Pooling;

/// <summary>
/// Gives each embedding its weight for attention pooling.
/// </summary>
public interface IAttentionWeightStrategy
{
    float[] ComputeWeights(IReadOnlyList<float[]> embeddings);
}
