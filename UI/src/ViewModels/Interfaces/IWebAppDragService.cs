/*
 * Holds the item view models currently dragged in the web app, with set and clear.
 */
using System.Collections.Generic;

namespace UI.ViewModels.Interfaces
{
    public interface IWebAppDragService
    {
        IReadOnlyCollection<ItemViewModel> DraggedItemViewModels { get; }
        void SetDraggedItems(IReadOnlyCollection<ItemViewModel> itemViewModels);
        void Clear();
    }
}
