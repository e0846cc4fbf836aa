/*
 * Media browsing filters; ALLITEMS is zero, the default value.
 */
namespace Domain.Types
{
    public enum MediaFilterType
    {
        ALLITEMS,
        AUDIO,
        VIDEO,
        IMAGE,
        FAVORITES,
        HIDDEN
    }
}
