using System.Collections.Generic;

namespace ImageTextEmbeddings.Pooling;

/// <summary>
/// An attention weight strategy that scores each image purely by the L2 norm
/// of its embedding vector.  Larger norm means higher weight in the final
/// weighted sum, regardless of the query.
/// </summary>
public sealed class L2NormAttentionWeightStrategy : IAttentionWeightStrategy
{
    /// <inheritdoc />
    /// <param name="embeddings">
    /// The candidate image embeddings.  Must not be <see langword="null"/> or empty,
    /// and all embeddings must share the same <c>Length</c>.
    /// The parameter is read‑only and will not be modified.
    /// </param>
    /// <returns>
    /// An array of raw (unnormalised) L2 norms, one per embedding, in the same order.
    /// </returns>
    public float[] ComputeWeights(IReadOnlyList<float[]> embeddings)
    {
        // Compute the L2 norm of each embedding independently.
        // No normalisation (dividing by the sum or the maximum) is applied here;
        // the downstream Softmax inside EmbeddingPooler will handle scaling appropriately.
        var weights = new float[embeddings.Count];
        for (int i = 0; i < embeddings.Count; i++)
        {
            // For unit vectors every norm is about 1, so softmax gives nearly equal weights and
            // attention pooling comes close to the mean.
            weights[i] = EmbeddingUtils.L2Norm(embeddings[i]);
        }

        return weights;
    }
}
