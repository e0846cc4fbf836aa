/*
 * Reasons a clip viewer context menu closes: dismissal or poster thumbnail update.
 */
namespace UI.ViewModels
{
    public enum ClipViewerContextMenuCloseReason
    {
        Dismissed,
        PosterThumbnailUpdate
    }
}
