/*
 * Shows a thumbnail only when exactly one item is selected. It loads the item's poster thumbnail
 * file as a bitmap when a path is available, or else uses a fallback image chosen by the item's
 * type. Any other selection clears it.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Types;
using UI.Helpers;

namespace UI.ViewModels;

public partial class InspectorThumbnailViewModel : ViewModelBase
{
    private ObservableCollection<ItemViewModel>? _itemViewModels;

    [ObservableProperty]
    private Bitmap? _thumbnail;

    public void SetThumbnailsForItems(ObservableCollection<ItemViewModel>? itemViewModels)
    {
        _itemViewModels = itemViewModels;

        // Null, empty and multi-item collections all set Thumbnail to null, and item types not
        // listed fall back to the video image.
        if (_itemViewModels?.Count == 1)
            Thumbnail = _itemViewModels[0].TryGetPosterThumbnailFilePath()
                .Map(posterThumbnailFilePath => new Bitmap(posterThumbnailFilePath))
                .Reduce(_itemViewModels[0].Type switch
                {
                    ItemType.VIDEO_AUDIO => UIDefines.VideoFallbackThumbnail,
                    ItemType.IMAGE => UIDefines.ImageFallbackThumbnail,
                    ItemType.AUDIO => UIDefines.AudioThumbnail,
                    _ => UIDefines.VideoFallbackThumbnail
                });
        else
            Thumbnail = null;
    }
}
