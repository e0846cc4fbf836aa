/*
 * Applies search queries to the clip viewer and answers questions about the result: whether an
 * item is visible, and the distinct values of a metadata field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UI.Models.Toolbar;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.Interfaces
{
    public interface IClipViewerSearchService
    {
        Task ApplySearchAsync(SearchQuery searchQuery, bool force = false);
        Task ReapplySearchAsync();
        bool? IsItemVisible(WebAppItemIdentifier identifier);
        List<string> GetDistinctMetadataFieldValues(string metadataFieldName);
    }
}
