/*
 * Decodes an image file through GDI+ flat-API P/Invoke into a packed RGB24 array plus its width
 * and height. Load forwards to LoadWindows, which loads the file, locks its pixels read-only in a
 * 32-bit ARGB layout, copies the scan lines into a managed buffer, then drops alpha and reorders
 * the channels. Nested finally blocks release the bitmap lock first and then the image. The static
 * constructor starts GDI+ before any load call can run.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ImageTextEmbeddings.Imaging;

/// <summary>
/// Loads images via native platform APIs, returning raw RGB24 pixels and
/// the source dimensions.
/// </summary>
internal static class NativeImageLoader
{
    #region Windows GDI+ (private)

    /// <summary>
    /// These are managed mirrors of GDI+ structures; their field order and types must match the
    /// native layout because they are passed by ref.
    /// </summary>
    private struct GdiplusStartupInput
    {
        public int GdiplusVersion;
        public nint DebugEventCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }

    private struct GdipRect
    {
        public int X, Y, Width, Height;
    }

    private struct GdipBitmapData
    {
        public int Width;
        public int Height;
        public int Stride;
        public int PixelFormat;
        public nint Scan0;
        public nint Reserved;
    }

    [DllImport("gdiplus.dll")]
    private static extern int GdiplusStartup(out nint token, ref GdiplusStartupInput input, nint output);

    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    private static extern int GdipLoadImageFromFile(string filename, out nint image);

    [DllImport("gdiplus.dll")]
    private static extern int GdipGetImageWidth(nint image, out uint width);

    [DllImport("gdiplus.dll")]
    private static extern int GdipGetImageHeight(nint image, out uint height);

    [DllImport("gdiplus.dll")]
    private static extern int GdipBitmapLockBits(nint bitmap, ref GdipRect rect, int flags,
        int format, ref GdipBitmapData data);

    [DllImport("gdiplus.dll")]
    private static extern int GdipBitmapUnlockBits(nint bitmap, ref GdipBitmapData data);

    [DllImport("gdiplus.dll")]
    private static extern int GdipDisposeImage(nint image);

    private const int GdipOk = 0;
    private const int PixelFormat32bppArgb = 0x0026200A;
    private const int ImageLockModeRead = 1;

    private static readonly nint GdiplusToken;

    /// <summary>
    /// The runtime runs this once, before the class is first used, so GdiplusStartup comes before
    /// every Gdip call.
    /// </summary>
    static NativeImageLoader()
    {
        var input = new GdiplusStartupInput { GdiplusVersion = 1 };
        GdiplusStartup(out GdiplusToken, ref input, nint.Zero);
    }

    private static (byte[] Rgb, int Width, int Height) LoadWindows(string imagePath)
    {
        // A non-zero status raises an IOException carrying the status code, so unreadable or
        // unsupported files surface as I/O errors.
        int status = GdipLoadImageFromFile(imagePath, out nint image);
        if (status != GdipOk)
            throw new IOException($"GDI+ failed to load '{imagePath}' (status {status}).");

        try
        {
            GdipGetImageWidth(image, out uint imageWidth);
            GdipGetImageHeight(image, out uint imageHeight);

            int width = (int)imageWidth;
            int height = (int)imageHeight;

            var rect = new GdipRect { X = 0, Y = 0, Width = width, Height = height };
            var bitmapData = new GdipBitmapData();

            // Asking for 32bpp ARGB makes GDI+ deliver 4 bytes per pixel whatever the file's own
            // format is, and the fixed i*4 indexing below relies on that.
            status = GdipBitmapLockBits(image, ref rect, ImageLockModeRead,
                PixelFormat32bppArgb, ref bitmapData);
            if (status != GdipOk)
                throw new IOException($"GDI+ LockBits failed for '{imagePath}' (status {status}).");

            try
            {
                // Copy the scan lines top-down into a contiguous array
                int stride = Math.Abs(bitmapData.Stride);
                var bgra = new byte[stride * height];
                for (int row = 0; row < height; row++)
                {
                    // Each source row is copied into bgra at row*stride, so the managed buffer
                    // holds rows top-down, stride bytes apart.
                    nint src = bitmapData.Stride > 0
                        ? bitmapData.Scan0 + (row * bitmapData.Stride)
                        : bitmapData.Scan0 + ((height - 1 - row) * stride);
                    Marshal.Copy(src, bgra, row * stride, stride);
                }

                // Convert BGRA32 to RGB24
                var rgb = new byte[width * height * 3];
                for (int i = 0; i < width * height; i++)
                {
                    // A 32bpp ARGB pixel is stored in memory as B, G, R, A, so byte 2 is red and
                    // byte 0 is blue; the alpha byte at offset 3 is discarded.
                    rgb[i * 3] = bgra[i * 4 + 2];     // R
                    rgb[i * 3 + 1] = bgra[i * 4 + 1]; // G
                    rgb[i * 3 + 2] = bgra[i * 4 + 0]; // B
                }
                return (rgb, width, height);
            }
            finally
            {
                GdipBitmapUnlockBits(image, ref bitmapData);
            }
        }
        finally
        {
            GdipDisposeImage(image);
        }
    }

    #endregion

    internal static (byte[] Rgb, int Width, int Height) Load(string imagePath)
        => LoadWindows(imagePath);
}
