/*
 * Holds the items of the current drag from SetDraggedItems until Clear. It starts empty and Clear
 * resets it to empty.
 */
using System.Collections.Generic;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public sealed class WebAppDragService : IWebAppDragService
{
    public IReadOnlyCollection<ItemViewModel> DraggedItemViewModels { get; private set; } = [];

    public void SetDraggedItems(IReadOnlyCollection<ItemViewModel> itemViewModels) => DraggedItemViewModels = itemViewModels;
    public void Clear() => DraggedItemViewModels = [];
}
