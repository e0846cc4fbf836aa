using System.Linq;

namespace ImageTextEmbeddings.Pooling;

/// <summary>
/// Combines multiple image embeddings into representative embeddings using
/// mean pooling, max pooling, and configurable attention pooling.
/// </summary>
public sealed class EmbeddingPooler
{
    private readonly IAttentionWeightStrategy _attentionWeightStrategy;

    /// <param name="attentionWeightStrategy">
    /// The strategy used to compute per‑image weights for the attention pooling.
    /// Must not be <see langword="null"/>.
    /// </param>
    public EmbeddingPooler(IAttentionWeightStrategy attentionWeightStrategy)
    {
        _attentionWeightStrategy = attentionWeightStrategy;
    }

    /// <summary>
    /// Pools a collection of embeddings into three aggregated embeddings:
    /// mean, element‑wise max, and attention‑weighted sum.
    /// The attention weights are computed by the <see cref="IAttentionWeightStrategy"/>
    /// and then softmax‑normalised.
    /// </summary>
    /// <param name="embeddings">
    /// The per‑image embeddings to aggregate.  Every embedding must share the same
    /// dimension.  Must not be <see langword="null"/> or empty.
    /// </param>
    /// <returns>
    /// A tuple where <c>Mean</c> is the element‑wise average, <c>Max</c> is the
    /// element‑wise maximum, and <c>Attention</c> is the weighted combination.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="embeddings"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="embeddings"/> is empty.</exception>
    public (float[] Mean, float[] Max, float[] Attention) Pool(
        IReadOnlyList<float[]> embeddings)
    {
        ArgumentNullException.ThrowIfNull(embeddings);
        if (embeddings.Count == 0)
            throw new ArgumentException("Cannot pool an empty embedding list.", nameof(embeddings));

        // The dimension comes from the first embedding; a shorter one later causes an index error,
        // and extra values in a longer one are ignored.
        int dim = embeddings[0].Length;
        var mean = new float[dim];
        var max = new float[dim];
        var attention = new float[dim];

        // Initialise max with the first embedding
        for (int d = 0; d < dim; d++)
            max[d] = embeddings[0][d];

        // Mean and Max
        for (int i = 0; i < embeddings.Count; i++)
        {
            var emb = embeddings[i];
            for (int d = 0; d < dim; d++)
            {
                mean[d] += emb[d];
                if (emb[d] > max[d])
                    max[d] = emb[d];
            }
        }

        // Mean is not renormalised, so averaging unit vectors yields a norm of at most 1.
        float count = (float)embeddings.Count;
        for (int d = 0; d < dim; d++)
            mean[d] /= count;

        // Attention pooling – weights from the injected strategy
        float[] weights = _attentionWeightStrategy.ComputeWeights(embeddings);

        // Normalise the weights so they sum to 1 (prevents norm drift)
        weights = EmbeddingUtils.Softmax(weights);

        for (int i = 0; i < embeddings.Count; i++)
        {
            // Requires the strategy to return at least one weight per embedding.
            float w = weights[i];
            var emb = embeddings[i];
            for (int d = 0; d < dim; d++)
                attention[d] += w * emb[d];
        }

        return (mean, max, attention);
    }
}
