/*
 * Sort keys for the clip viewer toolbar: name or creation date.
 */
namespace UI.Models.Toolbar
{
    public enum ClipViewerSortKey
    {
        Name,
        CreationDate
    }
}
