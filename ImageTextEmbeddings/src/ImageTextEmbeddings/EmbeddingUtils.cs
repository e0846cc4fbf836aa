/*
 * Small float-array helpers for embedding math: L2Normalize and L2Norm share the sum-of-squares
 * loop, and Softmax turns raw scores into weights that sum to 1.
 */
namespace ImageTextEmbeddings;

internal static class EmbeddingUtils
{
    internal static float[] L2Normalize(float[] vector)
    {
        ArgumentNullException.ThrowIfNull(vector);
        float sumSq = 0;
        for (int i = 0; i < vector.Length; i++)
            sumSq += vector[i] * vector[i];
        float norm = MathF.Sqrt(sumSq);
        // A norm below 1e-12 (for example an all-zero vector) returns the input array itself, not
        // a copy, which avoids dividing by almost zero.
        if (norm < 1e-12f) return vector;
        var result = new float[vector.Length];
        for (int i = 0; i < vector.Length; i++)
            result[i] = vector[i] / norm;
        return result;
    }

    internal static float DotProduct(float[] a, float[] b)
    {
        float sum = 0;
        for (int i = 0; i < a.Length; i++)
            sum += a[i] * b[i];
        return sum;
    }

    internal static float L2Norm(float[] vector)
    {
        float sumSq = 0;
        for (int i = 0; i < vector.Length; i++)
            sumSq += vector[i] * vector[i];
        return MathF.Sqrt(sumSq);
    }

    internal static float[] Softmax(float[] scores)
    {
        ArgumentNullException.ThrowIfNull(scores);

        // Subtracting the maximum keeps every exponent at or below zero, so scores [1000, 999]
        // reach Exp as [0, -1] instead of overflowing; scores must be non-empty because scores[0]
        // is read first.
        float max = scores[0];
        for (int i = 1; i < scores.Length; i++)
            if (scores[i] > max) max = scores[i];

        var result = new float[scores.Length];
        float sum = 0f;
        for (int i = 0; i < scores.Length; i++)
        {
            result[i] = MathF.Exp(scores[i] - max);
            sum += result[i];
        }
        for (int i = 0; i < result.Length; i++)
            result[i] /= sum;

        return result;
    }
}
