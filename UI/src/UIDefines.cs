using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace UI;

/// <summary>
/// Shared bitmaps, brushes and colours of the UI. Bitmaps are loaded from Assets/Images on first
/// use, once Avalonia is running.
/// </summary>
public static class UIDefines
{
    public static Bitmap AppIcon64 => field ??= LoadBitmap("AppIcon64.png");
    public static Bitmap AppIcon96 => field ??= LoadBitmap("AppIcon96.png");
    public static Bitmap AppIcon128 => field ??= LoadBitmap("AppIcon128.png");
    public static Bitmap VisionModelImage => field ??= LoadBitmap("VisionModel.png");
    public static Bitmap VideoFallbackThumbnail => field ??= LoadBitmap("VideoFallbackThumbnail.png");
    public static Bitmap ImageFallbackThumbnail => field ??= LoadBitmap("ImageFallbackThumbnail.png");
    public static Bitmap AudioThumbnail => field ??= LoadBitmap("AudioThumbnail.png");

    /// <summary>
    /// The 128 px app icon as a data URI, for pages that cannot load avares:// resources.
    /// </summary>
    public static string AppIcon128DataUrl => field ??= "data:image/png;base64," + Convert.ToBase64String(ReadAsset("AppIcon128.png"));

    public static SolidColorBrush Neutral100SolidColorBrush { get; } = new(Color.Parse("#E8E8ED"));
    public static SolidColorBrush Neutral300SolidColorBrush { get; } = new(Color.Parse("#B3B8C9"));
    public static SolidColorBrush WhiteTransparent85SolidColorBrush { get; } = new(Color.Parse("#D9FFFFFF"));
    private static readonly SolidColorBrush OfflineSolidColorBrush = new(Color.Parse("#66FFFFFF"));

    /// <summary>
    /// Offline storages are drawn dimmed.
    /// </summary>
    public static IBrush GetIconForegroundBrush(bool isOnline) => isOnline ? WhiteTransparent85SolidColorBrush : OfflineSolidColorBrush;

    public static IBrush GetTextForegroundBrush(bool isOnline) => isOnline ? WhiteTransparent85SolidColorBrush : OfflineSolidColorBrush;

    private static Bitmap LoadBitmap(string fileName) => new(new MemoryStream(ReadAsset(fileName)));

    private static byte[] ReadAsset(string fileName)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://{App.AssemblyName}/Assets/Images/{fileName}"));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
