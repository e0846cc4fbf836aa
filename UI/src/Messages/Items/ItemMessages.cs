using CommunityToolkit.Mvvm.Messaging.Messages;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.ViewModels;

namespace UI.Messages.Items;

/// <summary>
/// Carries a media-item context-menu request to the WebView, which owns the native popup.
/// <see cref="X"/>/<see cref="Y"/> are client pixels.
/// </summary>
public class ShowWebAppContextMenuMessage(
    int x,
    int y,
    IEnumerable<ItemViewModel> itemViewModels,
    Option<int> scrubFrameIndex)
{
    /// <summary>Context-menu X in the requesting WebView's client pixels.</summary>
    public int X { get; } = x;

    /// <summary>Context-menu Y in the requesting WebView's client pixels.</summary>
    public int Y { get; } = y;

    /// <inheritdoc cref="ItemViewModel"/>
    public IEnumerable<ItemViewModel> ItemViewModels { get; } = itemViewModels;

    /// <summary>
    /// Hovered scrubbing-frame index, or <see cref="Option{T}.None"/> when no frame is hovered.
    /// </summary>
    public Option<int> ScrubFrameIndex { get; } = scrubFrameIndex;
}

/// <summary>
/// Carries a renderer drag gesture to the WebView owner.
/// </summary>
public class StartWebAppDragMessage(IReadOnlyCollection<ItemViewModel> itemViewModels)
{
    /// <inheritdoc cref="ItemViewModel"/>
    public IReadOnlyCollection<ItemViewModel> ItemViewModels { get; } = itemViewModels;
}

/// <summary>
/// Sent when item metadata changes.
/// </summary>
public class ItemViewModelPropertiesChangedMessage : ValueChangedMessage<ItemViewModel>
{
    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public ItemViewModelPropertiesChangedMessage(ItemViewModel value) : base(value) { }
}

/// <summary>
/// Sent when the selected <see cref="ItemViewModel"/> collection changes.
/// </summary>
/// <param name="value">Selected <see cref="ItemViewModel"/> from sidebar.</param>
/// <param name="preserveInspector">Whether selected-items inspector should stay on items in sidebar.</param>
public class SelectedItemViewModelsChangedMessage(
    IEnumerable<ItemViewModel> value,
    bool preserveInspector = false) : ValueChangedMessage<IEnumerable<ItemViewModel>>(value)
{
    /// <summary>
    /// Gets whether selected-items inspector should stay on items in sidebar.
    /// </summary>
    public bool PreserveInspector { get; } = preserveInspector;
}
