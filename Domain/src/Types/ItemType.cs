/*
 * Kinds of item; UKNOWN is member zero, so the default.
 */
namespace Domain.Types
{
    public enum ItemType
    {
        UKNOWN,
        VIDEO_AUDIO,
        AUDIO,
        IMAGE
    }
}
