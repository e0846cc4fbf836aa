namespace ImageTextEmbeddings;

/// <summary>
/// A model that maps images and texts into one embedding space.
/// </summary>
public interface IImageTextEmbeddingModel : IDisposable
{
    float[] GetImageEmbedding(string imagePath);
    float[] GetTextEmbedding(string text);
}
