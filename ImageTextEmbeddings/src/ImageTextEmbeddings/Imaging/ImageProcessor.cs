/*
 * Bilinear resampling of packed RGB24 buffers, stored row-major at 3 bytes per pixel. Both public
 * entry points map a source rectangle onto the destination grid through one shared ResizeBilinear
 * pass.
 */
using System;

namespace ImageTextEmbeddings.Imaging;

/// <summary>
/// Platform-agnostic image processing utilities that operate on raw RGB24 buffers
/// produced by <see cref="NativeImageLoader"/>.
/// </summary>
internal static class ImageProcessor
{
    /// <summary>Center-crops a Decoded RGB24 buffer to a square, then resizes it to <paramref name="targetSize"/>.</summary>
    internal static byte[] CenterCropAndResize(byte[] rgb24, int width, int height, int targetSize)
    {
        // Takes the largest centered square: a 640×480 image gives cropSize 480, cropX 80 and
        // cropY 0.
        int cropSize = Math.Min(width, height);
        int cropX = (width - cropSize) / 2;
        int cropY = (height - cropSize) / 2;
        return ResizeBilinear(rgb24, width, height, cropX, cropY, cropSize, cropSize, targetSize, targetSize);
    }

    /// <summary>Resizes the full image to <paramref name="dstWidth"/> × <paramref name="dstHeight"/>.</summary>
    internal static byte[] Resize(byte[] rgb24, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
        => ResizeBilinear(rgb24, srcWidth, srcHeight, 0, 0, srcWidth, srcHeight, dstWidth, dstHeight);

    private static byte[] ResizeBilinear(
        byte[] src, int srcWidth, int srcHeight,
        int cropX, int cropY, int cropW, int cropH,
        int dstW, int dstH)
    {
        var result = new byte[dstW * dstH * 3];

        float scaleX = (float)cropW / dstW;
        float scaleY = (float)cropH / dstH;

        for (int dy = 0; dy < dstH; dy++)
        {
            // Uses half-pixel centre mapping: the destination centre dy+0.5 is scaled into crop
            // space and then shifted back by 0.5, so a 1000-pixel crop resized to 384 has scale ≈
            // 2.604 and maps dy 0 to source 0.802.
            float srcYf = cropY + (dy + 0.5f) * scaleY - 0.5f;
            // When enlarging, srcYf can fall below zero (scale 0.5 gives -0.25 for dy 0); clamping
            // y0 and wy1 to 0 then uses the edge row at full weight. These clamps use the full
            // image bounds, not the crop bounds.
            int y0 = Math.Clamp((int)MathF.Floor(srcYf), 0, srcHeight - 1);
            int y1 = Math.Clamp(y0 + 1, 0, srcHeight - 1);
            float wy1 = Math.Clamp(srcYf - y0, 0f, 1f);
            float wy0 = 1f - wy1;

            for (int dx = 0; dx < dstW; dx++)
            {
                float srcXf = cropX + (dx + 0.5f) * scaleX - 0.5f;
                int x0 = Math.Clamp((int)MathF.Floor(srcXf), 0, srcWidth - 1);
                int x1 = Math.Clamp(x0 + 1, 0, srcWidth - 1);
                float wx1 = Math.Clamp(srcXf - x0, 0f, 1f);
                float wx0 = 1f - wx1;

                int dstIdx = (dy * dstW + dx) * 3;
                for (int c = 0; c < 3; c++)
                {
                    float val =
                        wy0 * (wx0 * src[(y0 * srcWidth + x0) * 3 + c] + wx1 * src[(y0 * srcWidth + x1) * 3 + c]) +
                        wy1 * (wx0 * src[(y1 * srcWidth + x0) * 3 + c] + wx1 * src[(y1 * srcWidth + x1) * 3 + c]);
                    // The four weights are non-negative and sum to 1, so val stays within 0–255
                    // and the byte cast cannot wrap.
                    result[dstIdx + c] = (byte)MathF.Round(val);
                }
            }
        }

        return result;
    }
}
