using BusinessLogic.Features.Items;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using UI.ViewModels.Interfaces;
using Settings;

namespace UI.ViewModels.ClipViewer;

/// <summary>
/// Filter class to search ItemViewModels.
/// </summary>
/// <seealso cref="UI.ViewModels.Interfaces.IClipViewerSearchFilter" />
public class ClipViewerSearchFilter(
    IQueryHandler<SearchEmbeddingsQuery, IReadOnlyList<Domain.Models.ItemIdentifier>> searchEmbeddingsQueryHandler,
    ISettings settings,
    ILogger<ClipViewerSearchFilter> logger
) : IClipViewerSearchFilter
{
    /// <summary>
    /// Searches the view model that matches name or tag asynchronous.
    /// </summary>
    /// <param name="searchText">The search text.</param>
    /// <param name="itemViewModels">The collection of ItemViewModels.</param>
    /// <returns>
    /// The ItemViewModels that match name or tag.
    /// </returns>
    public async Task<IEnumerable<ItemViewModel>> MatchesNameOrTagSearchAsync(
        string searchText,
        IEnumerable<ItemViewModel> itemViewModels)
    {
        // Counts come back positionally, one per predicate in the order given and then the
        // combined total, so counts[0] is name, counts[1] tag and counts[2] combined.
        var (matchingViewModels, counts) = await itemViewModels.MatchesAnyAsync(
            itemViewModel => Task.FromResult(itemViewModel.HasNameContaining(searchText)),
            itemViewModel => Task.FromResult(itemViewModel.HasTagContaining(searchText))
        );

        logger.LogDebug("Search results for '{SearchText}': Name {Name}, Tag {Tag}, Combined {Combined}",
            searchText, counts[0], counts[1], counts[2]);

        return matchingViewModels;
    }

    /// <summary>
    /// Searches the view model that matches name or tag or semantic asynchronous.
    /// </summary>
    /// <param name="searchText">The search text.</param>
    /// <param name="itemViewModels">The collection of ItemViewModels.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>
    /// The ItemViewModels that match name or tag or semantic.
    /// </returns>
    public async Task<IEnumerable<ItemViewModel>> MatchesNameOrSemanticOrTagSearchAsync(
        string searchText,
        IEnumerable<ItemViewModel> itemViewModels,
        CancellationToken cancellationToken)
    {
        // Lazy means the embedding query runs at most once and only when a semantic check first
        // asks for it, not once per item.
        var semanticSearchResults = new Lazy<Task<IEnumerable<WebApp.Models.WebAppItemIdentifier>>>(async () =>
        {
            var itemIdentifierToWebAppIdentifiers = itemViewModels.ToItemIdentifierToWebAppIdentifiers();
            // With no identifiers to map there is nothing to match, so the query is skipped
            // entirely.
            if (itemIdentifierToWebAppIdentifiers.Count == 0)
                return [];

            // Asks for at most 200 embedding hits using the pooling type from settings; the
            // cancellation token is the one captured from this call.
            var response = await searchEmbeddingsQueryHandler.Handle(
                new SearchEmbeddingsQuery(searchText, 200, settings.SearchPoolingType), cancellationToken);
            // Results are mapped back through the identifier dictionary built from the same view
            // models being searched.
            return response.ToWebAppItemIdentifiers(itemIdentifierToWebAppIdentifiers);
        });

        // The predicate order fixes the log indices below: name is counts[0], semantic counts[1],
        // tag counts[2], combined counts[3]; reordering them requires updating the log call.
        var (matchingViewModels, counts) = await itemViewModels.MatchesAnyAsync(
            itemViewModel => Task.FromResult(itemViewModel.HasNameContaining(searchText)),
            itemViewModel => itemViewModel.HasIdentifierInAsync(semanticSearchResults),
            itemViewModel => Task.FromResult(itemViewModel.HasTagContaining(searchText))
        );

        logger.LogDebug(
            "Search results for '{SearchText}': Name {Name}, Semantic {Semantic}, Tag {Tag}, Combined {Combined}",
            searchText, counts[0], counts[1], counts[2], counts[3]);

        return matchingViewModels;
    }
}
