/*
 * Filters item view models by search text and returns the matching subset asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UI.ViewModels.Interfaces
{
    public interface IClipViewerSearchFilter
    {
        Task<IEnumerable<ItemViewModel>> MatchesNameOrTagSearchAsync(string searchText,
            IEnumerable<ItemViewModel> itemViewModels);
        /// <summary>
        /// Also weighs semantic matches, and takes an optional cancellation token that defaults to
        /// none.
        /// </summary>
        Task<IEnumerable<ItemViewModel>> MatchesNameOrSemanticOrTagSearchAsync(string searchText,
            IEnumerable<ItemViewModel> itemViewModels, System.Threading.CancellationToken cancellationToken = default);
    }
}
