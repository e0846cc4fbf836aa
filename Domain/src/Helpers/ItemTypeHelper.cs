/*
 * Maps a clip format reported by the directory parser onto the app's coarser item type.
 */
using Domain.Types;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

namespace Domain.Helpers;
public static class ItemTypeHelper
{
    public static ItemType ToItemType(this ClipFormat clipFormat)
    {
        // An unknown video format still maps to VIDEO_AUDIO. Only BWAV maps to AUDIO, and any
        // format not listed, including new ones, falls through to UKNOWN.
        return clipFormat switch
        {
            ClipFormat.VIDEO_FORMAT_UNKNOWN => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_MXF => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_MOV => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_AVI => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_MP4 => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_MTS => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_ARI => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_BRAW => ItemType.VIDEO_AUDIO,
            ClipFormat.VIDEO_FORMAT_CINE => ItemType.VIDEO_AUDIO,
            ClipFormat.AUDIO_FORMAT_BWAV => ItemType.AUDIO,
            _ => ItemType.UKNOWN
        };
    }
}
