/*
 * Defines a parameterless query for all storage records and its handler, which awaits the
 * repository's GetStoragesAsync inside Task.Run with the caller's token and returns the records as
 * the repository gives them.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Storages;

/// <summary>
/// Query to retrieve all storage locations
/// </summary>
public sealed record GetAllStoragesQuery : IQuery<IEnumerable<StorageModel>>;

public sealed class GetAllStoragesQueryHandler : IQueryHandler<GetAllStoragesQuery, IEnumerable<StorageModel>>
{
    private readonly IStorageRepository _storageRepository;

    public GetAllStoragesQueryHandler(IStorageRepository storageRepository)
    {
        _storageRepository = storageRepository;
    }

    public async Task<IEnumerable<StorageModel>> Handle(GetAllStoragesQuery query,
        CancellationToken cancellationToken = default)
    {
        // Task.Run moves the repository call onto the thread pool.
        return await Task.Run(async () =>
                await _storageRepository.GetStoragesAsync(AppInfo.GetDataAccessSettings(), cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }
}
