/*
 * Reprioritizes background jobs to match what the web page shows. The payload lists visible item
 * identifiers in display order. These are resolved to view models and turned into a map from item
 * Id to position. Each of the four job selectors gets the same filter: keep only jobs whose item
 * is visible, ranked by that position.
 */
using System.Text.Json;
using BusinessLogic.Jobs;
using Domain.Models;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public sealed class VisibleItemsChangedJsMessageHandler(
    IClipViewerStore clipViewerStore,
    IJobSelector<MetadataJob> metadataJobSelector,
    IJobSelector<GenerateThumbnailsJob> generateThumbnailsJobSelector,
    IJobSelector<GeneratePosterThumbnailJob> generatePosterThumbnailJobSelector,
    IJobSelector<ImageEmbeddingJob> imageEmbeddingJobSelector
) : IJsMessageHandler
{
    public Task HandleAsync(JsonElement payload)
    {
        // Each entry here is a bare GUID string, not the array form other handlers parse. A
        // malformed entry makes Guid.Parse throw.
        var webAppItemIdentifiers = (JsonSerializer.Deserialize<string[]>(payload) ?? [])
            .Select(value => new WebAppItemIdentifier(Guid.Parse(value)))
            .ToArray();

        var webAppItemIdentifierToItemViewModels = clipViewerStore.FindItemViewModels(webAppItemIdentifiers);
        // Unknown identifiers are dropped. When several identifiers resolve to the same item Id,
        // the first position wins, which also keeps ToDictionary from throwing. For example, [A,
        // B, C] with B unknown gives A→0 and C→2.
        var itemIdToPosition = webAppItemIdentifiers
            .Select((webAppItemIdentifier, index) => (webAppItemIdentifier, index))
            .Where(item => webAppItemIdentifierToItemViewModels.ContainsKey(item.webAppItemIdentifier))
            .DistinctBy(item => webAppItemIdentifierToItemViewModels[item.webAppItemIdentifier].Id)
            .ToDictionary(item => webAppItemIdentifierToItemViewModels[item.webAppItemIdentifier].Id, item => item.index);

        // The second lambda indexes the map directly and throws KeyNotFoundException for an item
        // not in it, so it fits only jobs the first lambda accepts.
        metadataJobSelector.UpdateFilter(
            job => itemIdToPosition.ContainsKey(job.ItemId),
            job => itemIdToPosition[job.ItemId]
        );

        generatePosterThumbnailJobSelector.UpdateFilter(
            job => itemIdToPosition.ContainsKey(job.ItemId),
            job => itemIdToPosition[job.ItemId]
        );

        generateThumbnailsJobSelector.UpdateFilter(
            job => itemIdToPosition.ContainsKey(job.ItemId),
            job => itemIdToPosition[job.ItemId]
        );

        imageEmbeddingJobSelector.UpdateFilter(
            job => itemIdToPosition.ContainsKey(job.ItemId),
            job => itemIdToPosition[job.ItemId]
        );

        return Task.CompletedTask;
    }
}
