/*
 * Turns search text into an embedding with a shared image-text model, then asks the vector store
 * for the closest item identifiers. Results are kept only if they score well relative to the best
 * hit. Missing model files and embedding failures both return an empty list instead of throwing.
 * Errors from the vector store search itself are not caught.
 */
using BusinessLogic.RequiredDownloads;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using ImageTextEmbeddings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;
using static Domain.Constants.AppInfo;

namespace BusinessLogic.Features.Items;

public sealed record SearchEmbeddingsQuery(string SearchText, int TopK, PoolingType PoolingType = PoolingType.Attention) : IQuery<IReadOnlyList<ItemIdentifier>>;

public sealed class SearchEmbeddingsQueryHandler(
    SharedResource<IImageTextEmbeddingModel> imageTextModel,
    IEmbeddingRepository embeddingRepository,
    ISettings settings,
    [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo,
    ILogger<SearchEmbeddingsQueryHandler> logger)
    : IQueryHandler<SearchEmbeddingsQuery, IReadOnlyList<ItemIdentifier>>
{
    private readonly SharedResource<IImageTextEmbeddingModel> _imageTextEmbeddingModel = imageTextModel;
    private readonly IEmbeddingRepository _embeddingRepository = embeddingRepository;
    private readonly ISettings _settings = settings;
    private readonly IRequiredDownloadInfo _sigLip2RequiredDownloadInfo = sigLip2RequiredDownloadInfo;
    private readonly ILogger<SearchEmbeddingsQueryHandler> _logger = logger;

    public async Task<IReadOnlyList<ItemIdentifier>> Handle(SearchEmbeddingsQuery query, CancellationToken cancellationToken = default)
    {
        // Without the SigLIP2 files the model cannot run, so the search is skipped and an empty
        // list is returned rather than an error.
        if (!_sigLip2RequiredDownloadInfo.IsAllFilesAvailable)
        {
            _logger.LogInformation("Skipping embedding search because SigLIP2 model files are missing");
            return [];
        }
        float[] embedding;
        try
        {
            embedding = await Task.Run(() =>
            {
                // The lease is disposed when the lambda returns, so the shared model is held only
                // while the text embedding is being computed.
                using var lease = _imageTextEmbeddingModel.Acquire();
                return lease.Resource.GetTextEmbedding(query.SearchText);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError("Failed to generate text embedding: {Message}", exception.Message);
            // An embedding failure is treated as "no results" instead of being passed on to the
            // caller.
            return [];
        }
        // The token given to Task.Run only prevents the task from starting, and the embedding call
        // does not watch it. This check stops the search if cancellation arrived while the
        // embedding was being computed.
        cancellationToken.ThrowIfCancellationRequested();
        var searchResults = await _embeddingRepository.SearchAsync(
            GetVectorStoreSettings(),
            embedding,
            query.TopK,
            query.PoolingType,
            cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Embedding search for '{SearchText}' using {PoolingType} pooling",
            query.SearchText, query.PoolingType);
        if (searchResults.Count == 0)
        {
            _logger.LogDebug("Embedding search for '{SearchText}' returned no results", query.SearchText);
            return [];
        }
        // The first result's score is taken as the best score. For example, a top score of 0.30
        // with a ratio of 0.8 gives a dynamic threshold of 0.24.
        var dynamicThreshold = searchResults[0].Score * _settings.ImageTextEmbeddingsDynamicThresholdRatio;
        // With a minimum of 0.20, the threshold in that example becomes 0.24, so a result at 0.25
        // is kept and one at 0.22 is dropped. If the minimum is above the top score, every result
        // is removed, including the first.
        var threshold = Math.Max(dynamicThreshold, _settings.ImageTextEmbeddingsMinThreshold);
        _logger.LogDebug("Embedding search for '{SearchText}': {ResultCount} results, top score {TopScore:F4}, threshold {Threshold:F4} (dynamic {DynamicThreshold:F4}, min {MinThreshold:F4})",
            query.SearchText,
            searchResults.Count,
            searchResults[0].Score,
            threshold,
            dynamicThreshold,
            _settings.ImageTextEmbeddingsMinThreshold);
        var filteredResults = searchResults
            .Where(searchResult => searchResult.Score >= threshold)
            .ToList();
        // Where keeps the repository's order, so the identifiers come back in the same order the
        // search returned them.
        return [.. filteredResults.Select(result => result.Identifier)];
    }
}
