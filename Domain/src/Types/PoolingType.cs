/*
 * Embedding pooling modes; Mean is zero and SearchAsync's default.
 */
namespace Domain.Types
{
    public enum PoolingType
    {
        Mean,
        Max,
        Attention
    }
}
