/*
 * Returns the repository's collections, read on the thread pool with the app's data access
 * settings. Unlike the collection command handlers it has no try block, so failures reach the
 * caller without being logged.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;

namespace BusinessLogic.Features.Collections;

public sealed class GetAllCollectionsQueryHandler(ICollectionRepository collectionRepository) : IQueryHandler<GetAllCollectionsQuery, IEnumerable<CollectionModel>>
{
  public async Task<IEnumerable<CollectionModel>> Handle(GetAllCollectionsQuery query, CancellationToken cancellationToken = default)
  {
    return await Task.Run(() => collectionRepository.GetCollectionsAsync(AppInfo.GetDataAccessSettings(), cancellationToken), cancellationToken).ConfigureAwait(false);


  }
}
