// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
namespace FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

public enum ClipFormat
{
    VIDEO_FORMAT_UNKNOWN,
    VIDEO_FORMAT_MXF,
    VIDEO_FORMAT_MOV,
    VIDEO_FORMAT_AVI,
    VIDEO_FORMAT_MP4,
    VIDEO_FORMAT_MTS,
    VIDEO_FORMAT_BRAW,
    VIDEO_FORMAT_ARI,
    VIDEO_FORMAT_CINE,
    AUDIO_FORMAT_BWAV,
}

public enum AssetType
{
    AV,
    Image,
    Audio,
}
