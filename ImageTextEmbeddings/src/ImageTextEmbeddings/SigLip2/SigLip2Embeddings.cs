using System.Linq;
using ImageTextEmbeddings.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ImageTextEmbeddings.SigLip2;

/// <summary>
/// Combined SigLIP2 image and text embedding model.
/// Uses two ONNX models: a vision encoder and a text encoder.
/// GetImageEmbedding and GetTextEmbedding are fully independent.
/// </summary>
public sealed class SigLip2Embeddings : IImageTextEmbeddingModel, IDisposable
{
    /// <summary>
    /// The vision model takes 384x384 input; each image is stretched to that size without cropping.
    /// </summary>
    private const int ImageSize = 384;
    private const float Mean = 0.5f;
    /// <summary>
    /// Mean and Std of 0.5 map byte 0 to -1 and 255 to 1.
    /// </summary>
    private const float Std = 0.5f;

    private readonly InferenceSession _visionSession;
    private readonly InferenceSession _textSession;
    private readonly SigLip2Tokenizer _tokenizer;
    private bool _disposed;

    // ONNX Runtime Run() is not documented as thread-safe for a single session.
    // Protect each session independently so image and text calls can overlap.
    private readonly System.Threading.Lock _visionLock = new();
    private readonly System.Threading.Lock _textLock = new();

    /// <param name="visionModelPath">Path to the vision encoder ONNX model.</param>
    /// <param name="textModelPath">Path to the text encoder ONNX model.</param>
    /// <param name="tokenizerModelPath">Path to the SentencePiece .model file for SigLIP2 tokenization.</param>
    public SigLip2Embeddings(string visionModelPath, string textModelPath, string tokenizerModelPath)
    {
        using var sessionOptions = new SessionOptions();
        sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        // On Windows both sessions use the DirectML provider, added just below.
        sessionOptions.EnableMemoryPattern = false;
        sessionOptions.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
        if (OperatingSystem.IsWindows())
            sessionOptions.AppendExecutionProvider_DML();

        _tokenizer = new SigLip2Tokenizer(tokenizerModelPath);
        _visionSession = new InferenceSession(visionModelPath, sessionOptions);
        // If the text session fails, the vision session already created is disposed so its native
        // memory is not left behind.
        try
        {
            _textSession = new InferenceSession(textModelPath, sessionOptions);
        }
        catch
        {
            _visionSession.Dispose();
            throw;
        }
    }

    public float[] GetImageEmbedding(string imagePath)
    {
        var pixelTensor = PreprocessImage(imagePath);
        // Preprocessing runs outside the lock, so decoding and resizing can overlap with another
        // inference.
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("pixel_values", pixelTensor)
        };
        lock (_visionLock)
        {
            using var results = _visionSession.Run(inputs);
            // The pooled output is normalised to unit length so dot products between image and
            // text vectors work as cosine similarity.
            return EmbeddingUtils.L2Normalize(results.First(r => r.Name == "pooler_output").AsEnumerable<float>().ToArray());
        }
    }

    public float[] GetTextEmbedding(string text)
    {
        var (inputIds, _) = _tokenizer.Tokenize(text);
        // Input is always 64 ids, padded with 0; the tokenizer's mask is not passed to the model.
        var seqIdsTensor = new DenseTensor<long>(inputIds, [1, inputIds.Length]);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", seqIdsTensor)
        };
        lock (_textLock)
        {
            using var results = _textSession.Run(inputs);
            return EmbeddingUtils.L2Normalize(results.First(r => r.Name == "pooler_output").AsEnumerable<float>().ToArray());
        }
    }

    internal static DenseTensor<float> PreprocessImage(string imagePath)
    {
        if (!File.Exists(imagePath))
            throw new ArgumentException($"File not found: {imagePath}", nameof(imagePath));

        var (rgb, width, height) = NativeImageLoader.Load(imagePath);
        var resized = ImageProcessor.Resize(rgb, width, height, ImageSize, ImageSize);

        var tensor = new DenseTensor<float>([1, 3, ImageSize, ImageSize]);
        for (int y = 0; y < ImageSize; y++)
        {
            for (int x = 0; x < ImageSize; x++)
            {
                // The source buffer is interleaved RGB, three bytes per pixel; the tensor is
                // planar in NCHW order.
                int pixelIndex = (y * ImageSize + x) * 3;
                tensor[0, 0, y, x] = ((float)resized[pixelIndex] / 255f - Mean) / Std;
                tensor[0, 1, y, x] = ((float)resized[pixelIndex + 1] / 255f - Mean) / Std;
                tensor[0, 2, y, x] = ((float)resized[pixelIndex + 2] / 255f - Mean) / Std;
            }
        }

        return tensor;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // _tokenizer is pure managed code, no native resources to release
        _visionSession.Dispose();
        _textSession.Dispose();
    }
}
