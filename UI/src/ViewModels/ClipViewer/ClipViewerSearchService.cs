/*
 * Holds the clip viewer's current search text and metadata pills and computes which web app items
 * pass them. It pushes that list to the web app view model and answers visibility and
 * metadata-value queries from the result. ApplySearchAsync first filters store items by pills,
 * then keeps those found by the text search, reusing cached text matches when only the pills
 * changed. Each run cancels the previous one through a shared token source. The stored result is
 * None during a run or after the latest run is cancelled. ReapplySearchAsync reruns the stored
 * query with force set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Models.Toolbar;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer;

public class ClipViewerSearchService : IClipViewerSearchService {
    private readonly IClipViewerSearchFilter _clipViewerSearchFilter;
    private readonly IClipViewerStore _clipViewerStore;
    private readonly IWebAppViewModel _webAppViewModel;

    private string? _searchText;
    private IReadOnlyList<SearchPill> _searchPills = [];
    private CancellationTokenSource? _semanticSearchCancellationTokenSource;
    /// <summary>
    /// Identifiers matched by the text search for _searchText; null means the next search with text
    /// must ask the search filter again.
    /// </summary>
    private HashSet<WebAppItemIdentifier>? _cachedTextSearchMatches;
    /// <summary>
    /// None until a run completes; IsItemVisible and GetDistinctMetadataFieldValues treat None as
    /// "no filter result".
    /// </summary>
    private Option<List<WebAppItemIdentifier>> _filteredWebAppItemIdentifiers = Option.None<List<WebAppItemIdentifier>>();

    public ClipViewerSearchService(
        IClipViewerSearchFilter clipViewerSearchFilter,
        IClipViewerStore clipViewerStore,
        IWebAppViewModel webAppViewModel
        ) {
        _clipViewerSearchFilter = clipViewerSearchFilter;
        _clipViewerStore = clipViewerStore;
        _webAppViewModel = webAppViewModel;
    }
    
    public async Task ApplySearchAsync(SearchQuery searchQuery, bool force = false) {

        // An unchanged query does nothing unless force is set.
        if (!force && !HasSearchChanged(searchQuery))
            return;
            
        // Only the trimmed text decides this, so a change that touches only the pills leaves it
        // false and can reuse the cached text matches.
        var isNewSearch = force || _searchText?.Trim() != searchQuery.Text?.Trim();

        _searchText = searchQuery.Text;
        _searchPills = searchQuery.SearchPills;

        // Cancelling the previous run's token makes it stop at its next
        // ThrowIfCancellationRequested instead of overwriting this run's result.
        _semanticSearchCancellationTokenSource?.Cancel();
        _semanticSearchCancellationTokenSource?.Dispose();

        // The local reference lets the catch block tell whether this run is still the latest one.
        var cancellationTokenSource = _semanticSearchCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = cancellationTokenSource.Token;
        
        // Cleared so callers see "unknown" rather than the previous result while this run is in
        // progress.
        _filteredWebAppItemIdentifiers = Option.None<List<WebAppItemIdentifier>>();

        try {
            
            var pillFilteredItemViewModels = 
                _clipViewerStore.ItemViewModels
                    .MatchesSearchPills(_searchPills);

            List<ItemViewModel> itemViewModels;

            if (string.IsNullOrEmpty(_searchText)) {
                _cachedTextSearchMatches = null;
                itemViewModels = pillFilteredItemViewModels.ToList();
            }
            else if (!isNewSearch && _cachedTextSearchMatches != null) {
                itemViewModels = pillFilteredItemViewModels
                    .Where(itemViewModel => _cachedTextSearchMatches.Contains(itemViewModel.Identifier))
                    .ToList();
            }
            else {
                // The text search covers all store items, not the pill-filtered ones, so the
                // cached set stays valid when only the pills change later.
                var textMatches = await _clipViewerSearchFilter.MatchesNameOrSemanticOrTagSearchAsync(
                    _searchText, _clipViewerStore.ItemViewModels, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                var matchIds = new HashSet<WebAppItemIdentifier>();
                foreach (var id in textMatches.Select(itemViewModel => itemViewModel.Identifier))
                    matchIds.Add(id);
                _cachedTextSearchMatches = matchIds;

                itemViewModels = pillFilteredItemViewModels
                    .Where(itemViewModel => _cachedTextSearchMatches.Contains(itemViewModel.Identifier))
                    .ToList();
            }

            var filteredWebAppItemIdentifiers = 
                itemViewModels
                    .Select(itemViewModel => itemViewModel.Identifier).ToList();

            // The checks before and after pushing the list keep a superseded run from filtering
            // the web app or storing its result.
            cancellationToken.ThrowIfCancellationRequested();

            await _webAppViewModel.FilterWebAppItemViewModels(filteredWebAppItemIdentifiers);
            
            cancellationToken.ThrowIfCancellationRequested();
            
            _filteredWebAppItemIdentifiers = Option.Some(filteredWebAppItemIdentifiers);
        }
        catch (OperationCanceledException) {
            // Only the latest run clears the result and cache. A run that a newer search cancelled
            // leaves the newer run's state untouched.
            if (ReferenceEquals(_semanticSearchCancellationTokenSource, cancellationTokenSource)) {
                _filteredWebAppItemIdentifiers = Option.None<List<WebAppItemIdentifier>>();
                _cachedTextSearchMatches = null;
            }
        }
    }

    /// <summary>
    /// Returns null when no completed result exists; otherwise it says whether the identifier is in
    /// the filtered list, using a linear search.
    /// </summary>
    public bool? IsItemVisible(WebAppItemIdentifier identifier) {
        return _filteredWebAppItemIdentifiers
            is Some<List<WebAppItemIdentifier>> (var webAppItemIdentifiers)
            ? webAppItemIdentifiers.Contains(identifier)
            : null;
    }

    public async Task ReapplySearchAsync() {
        var searchQuery = new SearchQuery(_searchText, _searchPills);

        await ApplySearchAsync(searchQuery, force: true);
    }
    
    /// <summary>
    /// The text is compared after trimming. Pills are compared by count and by whether each stored
    /// pill has an exactly equal name and value in the new list, regardless of order.
    /// </summary>
    private bool HasSearchChanged(SearchQuery searchQuery) {
        return _searchText?.Trim() != searchQuery.Text?.Trim() ||
               _searchPills.Count != searchQuery.SearchPills.Count ||
               !_searchPills.All(pill => searchQuery.SearchPills.Any(searchPill =>
                   searchPill.MetadataFieldName == pill.MetadataFieldName &&
                   searchPill.MetadataFieldValue == pill.MetadataFieldValue));
    }

    /// <summary>
    /// Uses the items from the last completed search if there is one, otherwise all store items.
    /// Values are deduplicated and sorted case-insensitively, and Distinct keeps the first casing
    /// it meets.
    /// </summary>
    public List<string> GetDistinctMetadataFieldValues(string metadataFieldName) {
        var itemViewModels = _filteredWebAppItemIdentifiers is Some<List<WebAppItemIdentifier>>(
            var filteredWebAppItemIdentifiers)
            ? _clipViewerStore.FindItemViewModels(filteredWebAppItemIdentifiers).Values
            : _clipViewerStore.ItemViewModels;

        return itemViewModels
            .SelectMetadataFieldValues(metadataFieldName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

}
