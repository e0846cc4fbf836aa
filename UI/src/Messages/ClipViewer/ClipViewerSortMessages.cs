using CommunityToolkit.Mvvm.Messaging.Messages;
using UI.Models.Toolbar;

namespace UI.Messages.ClipViewer;

/// <summary>
/// Raised when the WebApp clip-viewer stream reports its current sort state.
/// </summary>
public sealed class ClipViewerSortStateChangedMessage(ClipViewerSortState state) : ValueChangedMessage<ClipViewerSortState>(state);

/// <summary>
/// Requests the native WebApp clip-viewer ordering to change, by sort key and/or direction.
/// </summary>
public sealed class ClipViewerSortRequestedMessage(ClipViewerSortKey? key = null, bool? isDescending = null)
    : ValueChangedMessage<ClipViewerSortKey?>(key)
{
    /// <summary>
    /// Null leaves the current direction unchanged, so a request can change only the key, only the
    /// direction, or both.
    /// </summary>
    public bool? IsDescending { get; } = isDescending;
}

/// <summary>
/// Asks the native WebApp clip-viewer stream for its current sort state.
/// </summary>
public sealed class ClipViewerSortStateRequestMessage : RequestMessage<ClipViewerSortState>;
