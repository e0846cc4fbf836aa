/*
 * Holds the clip viewer's item view models keyed by web app identifier, with a selected subset
 * kept alongside them.
 */
using System.Collections.Generic;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.Interfaces
{
    public interface IClipViewerStore
    {
        IEnumerable<ItemViewModel> ItemViewModels { get; }
        IEnumerable<ItemViewModel> SelectedItemViewModels { get; }
        void ClearItemViewModels();
        void AddOrUpdateItemViewModel(WebAppItemIdentifier webAppItemIdentifier, ItemViewModel itemViewModel);
        Dictionary<WebAppItemIdentifier, ItemViewModel> FindItemViewModels(IEnumerable<WebAppItemIdentifier> webAppItemIdentifiers);
        /// <summary>
        /// Takes the same dictionary shape that FindItemViewModels returns, so found items can be
        /// passed straight in as the new selection.
        /// </summary>
        void ReplaceSelectedItemViewModels(Dictionary<WebAppItemIdentifier, ItemViewModel> selectedItemViewModels);
        void UpdateSelectedItemViewModels();
    }
}
