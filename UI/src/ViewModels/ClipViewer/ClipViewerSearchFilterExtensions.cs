/*
 * Extension methods that filter, project and map item view models for the clip viewer's search.
 * Name, tag, identifier and metadata checks work on one item and are combined by the
 * sequence-level filters. MatchesSearchPills and HasMetadataMatching compare field names and
 * values case-insensitively. ToItemIdentifierToWebAppIdentifiers builds the lookup that
 * ToWebAppItemIdentifiers later uses to expand item identifiers into web app identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Domain.Models;
using UI.Models.Toolbar;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer;

public static class ClipViewerSearchFilterExtensions {

    /// <summary>
    /// Each predicate is run in turn over the whole sequence, so itemViewModels is enumerated once
    /// per predicate and the predicates are awaited one at a time. The result keeps the union of
    /// matches in first-match order, with no two items sharing an Identifier. For example,
    /// predicates matching {A,B} and {B,C} return A,B,C and counts [2,2,3].
    /// </summary>
    public static async Task<(IEnumerable<ItemViewModel>, int[])> MatchesAnyAsync(
        this IEnumerable<ItemViewModel> itemViewModels,
        params Func<ItemViewModel, Task<bool>>[] predicates
        ) {
        var matches = new List<ItemViewModel>();
        var seenIdentifiers = new HashSet<WebAppItemIdentifier>();
        // There is one count per predicate plus a final slot that holds the size of the union.
        var matchCounts = new int[predicates.Length + 1];

        for (var predicateIndex = 0; predicateIndex < predicates.Length; predicateIndex++) {
            var predicate = predicates[predicateIndex];

            foreach (var itemViewModel in itemViewModels) {
                if (!await predicate(itemViewModel))
                    continue;

                matchCounts[predicateIndex]++;

                // Add returns false for an identifier already taken by an earlier predicate, so
                // that item is counted for this predicate but not listed twice.
                if (seenIdentifiers.Add(itemViewModel.Identifier))
                    matches.Add(itemViewModel);
            }
        }

        matchCounts[^1] = matches.Count;

        return (matches, matchCounts);
    }

    /// <summary>
    /// No pills means no filtering, and the input is returned unchanged. Otherwise an item must
    /// match every pill, and the filter is deferred.
    /// </summary>
    public static IEnumerable<ItemViewModel> MatchesSearchPills(
        this IEnumerable<ItemViewModel> itemViewModels,
        IReadOnlyList<SearchPill> searchPills
        ) {
        if (searchPills.Count == 0)
            return itemViewModels;

        return itemViewModels
            .Where(itemViewModel => searchPills.All(searchPill => itemViewModel.HasMetadataMatching(searchPill)));
    }

    /// <summary>
    /// Keeps values from fields whose name matches case-insensitively. It drops entries with no
    /// MetadataField and null or empty values, and keeps duplicates.
    /// </summary>
    public static IEnumerable<string> SelectMetadataFieldValues(
        this IEnumerable<ItemViewModel> itemViewModels,
        string metadataFieldName
        ) {
        return itemViewModels
            .SelectMany(itemViewModel => itemViewModel.EffectiveMetadataFieldValues)
            .Where(metadataFieldValueViewModel =>
                metadataFieldValueViewModel.MetadataField?.Name.Equals(metadataFieldName, StringComparison.OrdinalIgnoreCase) ?? false)
            .Select(metadataFieldValueViewModel => metadataFieldValueViewModel.Value)
            .Where(value => !string.IsNullOrEmpty(value))
            .Cast<string>();
    }

    /// <summary>
    /// Groups view models that share an ItemModel identifier, so one item can map to several web
    /// app identifiers. Each key comes from a group, so ToDictionary never sees a duplicate key.
    /// </summary>
    public static Dictionary<ItemIdentifier, List<WebAppItemIdentifier>> ToItemIdentifierToWebAppIdentifiers(
        this IEnumerable<ItemViewModel> itemViewModels
        ) {
        return itemViewModels
            .GroupBy(itemViewModel => itemViewModel.ItemModel.Identifier)
            .ToDictionary(
                group => group.Key,
                group => group.Select(itemViewModel => itemViewModel.Identifier).ToList());
    }

    /// <summary>
    /// Identifiers missing from the map are skipped rather than throwing. The output follows the
    /// input order and then the order of each list.
    /// </summary>
    public static List<WebAppItemIdentifier> ToWebAppItemIdentifiers(
        this IEnumerable<ItemIdentifier> itemIdentifiers,
        Dictionary<ItemIdentifier, List<WebAppItemIdentifier>> itemIdentifierToWebAppIdentifiers
        ) {
        return itemIdentifiers
            .Where(itemIdentifierToWebAppIdentifiers.ContainsKey)
            .SelectMany(itemIdentifier => itemIdentifierToWebAppIdentifiers[itemIdentifier])
            .ToList();
    }

    public static bool HasNameContaining(this ItemViewModel itemViewModel, string searchText) {
        return itemViewModel.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null tag list, a null tag or a null tag value all count as no match.
    /// </summary>
    public static bool HasTagContaining(this ItemViewModel itemViewModel, string searchText) {
        return itemViewModel.ItemTags?.Any(itemTagViewModel =>
            itemTagViewModel?.Value?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false) ?? false;
    }

    public static bool HasIdentifierIn(this ItemViewModel itemViewModel, IEnumerable<WebAppItemIdentifier> identifiers) {
        return identifiers.Contains(itemViewModel.Identifier);
    }

    /// <summary>
    /// Lazy starts the identifier task on the first Value access and then shares it, so every item
    /// checked with the same Lazy awaits one task.
    /// </summary>
    public static async Task<bool> HasIdentifierInAsync(
        this ItemViewModel itemViewModel,
        Lazy<Task<IEnumerable<WebAppItemIdentifier>>> identifiers
        ) {
        return itemViewModel.HasIdentifierIn(await identifiers.Value);
    }

    /// <summary>
    /// True when any single metadata value matches both the pill's field name and its value.
    /// </summary>
    public static bool HasMetadataMatching(this ItemViewModel itemViewModel, SearchPill searchPill) {
        return itemViewModel.EffectiveMetadataFieldValues.Any(metadataFieldValueViewModel =>
            (metadataFieldValueViewModel.MetadataField?.Name.Equals(searchPill.MetadataFieldName, StringComparison.OrdinalIgnoreCase) ?? false) &&
            metadataFieldValueViewModel.Value != null &&
            metadataFieldValueViewModel.Value.Equals(searchPill.MetadataFieldValue, StringComparison.OrdinalIgnoreCase));
    }

}
