/*
 * Maps image file extensions to MIME types and builds base64 data URIs so images can be embedded
 * inline.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UI.ViewModels.WebApp;

public static class ExportPdfReportExtension
{
    private static readonly IReadOnlyDictionary<string, string> ImageMediaTypes = new Dictionary<string, string>
    {
        [".jpg"]  = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"]  = "image/png",
        [".webp"] = "image/webp",
        [".bmp"]  = "image/bmp"
    };

    /// <summary>
    /// Lists exactly the keys of the media type map, so it stays in step with GetImageMediaType.
    /// </summary>
    public static IReadOnlyList<string> SupportedImageExtensions { get; } = [..ImageMediaTypes.Keys];

    public static string GetImageMediaType(this string path)
    {
        // The extension is lower-cased so that ".JPG" matches. An unlisted or missing extension
        // throws NotSupportedException.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ImageMediaTypes.TryGetValue(ext, out var mediaType) ? mediaType : throw new NotSupportedException("Unsupported image extension: " + ext);
    }

    public static string ToDataUri(this byte[] bytes, string mediaType) => "data:" + mediaType + ";base64," + Convert.ToBase64String(bytes);
}
