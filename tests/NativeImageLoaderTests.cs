using System.Reflection;
using ImageTextEmbeddings.SigLip2;
using Microsoft.ML.OnnxRuntime.Tensors;
using Xunit;

namespace Tests;

/// <summary>
/// The image embedding job's decoding step: SigLip2Embeddings.PreprocessImage reads a scrub JPEG
/// through NativeImageLoader (GDI+; on Linux Debian's libgdiplus, reached as gdiplus.dll through
/// stubs/native).
/// </summary>
public class NativeImageLoaderTests
{
    /// <summary>A 32x32 JPEG, red in the top half and blue in the bottom half.</summary>
    private const string RedOverBlueJpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAIBAQEBAQIBAQECAgICAgQDAgICAgUEBAMEBgUGBgYFBgYGBwkIBgcJBwYGCAsICQoKCgoKBggLDAsKDAkKCgr/2wBDAQICAgICAgUDAwUKBwYHCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgr/wAARCAAgACADAREAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAj/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFwEBAQEBAAAAAAAAAAAAAAAAAAoICf/EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAMAwEAAhEDEQA/AIvZTd/AAAAAAAEhqqE14AAAAAAD/9k=";

    [Fact]
    public void PreprocessImage_DecodesJpegTopDownInRgbOrder()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.jpg");
        File.WriteAllBytes(path, Convert.FromBase64String(RedOverBlueJpeg));
        try
        {
            var preprocess = typeof(SigLip2Embeddings).GetMethod("PreprocessImage", BindingFlags.NonPublic | BindingFlags.Static)!;
            var tensor = (DenseTensor<float>)preprocess.Invoke(null, [path])!;

            // Bytes are scaled to [-1, 1]; the tensor is 1x3x384x384 (RGB planes).
            float[] Pixel(int y) => [tensor[0, 0, y, 192], tensor[0, 1, y, 192], tensor[0, 2, y, 192]];
            Assert.All(Pixel(96).Zip([1f, -1f, -1f]), p => Assert.Equal(p.Second, p.First, 0.1f));
            Assert.All(Pixel(288).Zip([-1f, -1f, 1f]), p => Assert.Equal(p.Second, p.First, 0.1f));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
