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
    /// <summary>
    /// Payload is the visible items' GUIDs in order; an unparsable value throws.
    /// </summary>
    public Task HandleAsync(JsonElement payload)
    {
        var itemIds = (JsonSerializer.Deserialize<string[]>(payload) ?? [])
            .Select(value => new WebAppItemIdentifier(Guid.Parse(value)))
            .ToArray();

        var webAppItemIdentifierToItemViewModels = clipViewerStore.FindItemViewModels(itemIds);
        // Maps each visible item's Id to its first position in the list; identifiers not in the
        // store are skipped. E.g. ids [a, b, a'] where a' shares a's Id give {a.Id: 0, b.Id: 1}.
        var itemIdToInt = itemIds
            .Select((webAppItemIdentifier, index) => (webAppItemIdentifier, index))
            .Where(item => webAppItemIdentifierToItemViewModels.ContainsKey(item.webAppItemIdentifier))
            .DistinctBy(item => webAppItemIdentifierToItemViewModels[item.webAppItemIdentifier].Id)
            .ToDictionary(item => webAppItemIdentifierToItemViewModels[item.webAppItemIdentifier].Id, item => item.index);

        // Each selector is limited to jobs for visible items, ranked by on-screen position; the
        // priority lambda only runs for jobs that pass the filter.
        metadataJobSelector.UpdateFilter(
            job => itemIdToInt.ContainsKey(job.ItemId),
            job => itemIdToInt[job.ItemId]
        );

        generatePosterThumbnailJobSelector.UpdateFilter(
            job => itemIdToInt.ContainsKey(job.ItemId),
            job => itemIdToInt[job.ItemId]
        );

        generateThumbnailsJobSelector.UpdateFilter(
            job => itemIdToInt.ContainsKey(job.ItemId),
            job => itemIdToInt[job.ItemId]
        );

        imageEmbeddingJobSelector.UpdateFilter(
            job => itemIdToInt.ContainsKey(job.ItemId),
            job => itemIdToInt[job.ItemId]
        );

        return Task.CompletedTask;
    }
}
